/*
 * Backs the sales screen settings dialog with one bindable property per option. Values are loaded
 * from the shared settings object when the dialog opens and then changed by toggle commands or
 * selector bindings. Rounding selectors regenerate preview strings from fixed sample amounts, and
 * the discount selectors rebuild observable example lists in place. Layout selectors push their
 * values to the sales screen through debounced broadcasts, which the isInitial flag silences while
 * stored values are being loaded. Saving compares old and new layout values before copying
 * anything, so the dialog result can tell the caller whether the sales page must be rebuilt.
 * needToRefreshShopPage and _isActionPerformed carry state between these steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;

namespace solbeto.ViewModels
{
    /// <summary>
    /// View model of the sales screen settings dialog. Most setters write into the shared
    /// SolveNorettings object the moment they change. A few layout choices are stored in SQLite
    /// and announced to the sales screen while the dialog is still open. OnSaveSettings copies the
    /// rest, saves the local application settings and SQLite, and publishes ShopSettingsSentEvent.
    /// </summary>
    public class ShopSettingViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Passed as the identifier to Utility.Instance.ShowAlertDialogAsync in ShowAlertDialog, so
        /// every alert raised by this view model targets the dialog host registered under this name
        /// rather than a host chosen elsewhere.
        /// </summary>
        private const string SHOP_SETTINGS_DIALOG_HOST = "ShopSettingsDialogHost";
        private readonly IEventAggregator _ea;
        readonly IDialogService _dialogService;
        /// <summary>
        /// File logger built in the constructor and used only by WriteLogInfomationFile. The static
        /// Serilog Log used in OnDialogOpened and OnOpenHelpSubCategoriesSeparately is a different
        /// logger and does not write through this one.
        /// </summary>
        Serilog.Core.Logger _log;
        private DelegateCommand _clearSearchTextCommand;
        private Services.IShopsRepository _repository;
        /// <summary>
        /// Raised by OnSelectedCategoryLayoutType and by the isShowOnlySelectedCategory,
        /// showSubCategoriesSeparately and isEnableExactProductSearch setters. It is cleared at the
        /// end of OnDialogOpened because loading stored values runs those setters too.
        /// OnSaveSettings ORs it into the isShopDisplayTemplateChange result.
        /// </summary>
        private bool needToRefreshShopPage;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string SearchText
        {
            get => _searchText;
            set => SetProperty(ref _searchText, value);
        }

        /// <summary>
        /// The Broadcast methods each hand a different one of these timers to Debounce with a 50 ms
        /// interval. A pending broadcast of one kind therefore sits on a timer that no other kind
        /// of broadcast touches.
        /// </summary>
        DispatcherTimer broadcastImageContentDT = new DispatcherTimer();
        DispatcherTimer broadcastFontScaleDT = new DispatcherTimer();
        DispatcherTimer broadcastFontFamilyDT = new DispatcherTimer();
        DispatcherTimer broadcastCategoryLayoutDT = new DispatcherTimer();
        DispatcherTimer broadcastResizeFrameDT = new DispatcherTimer();
        DispatcherTimer broadcastPanelRatioDT = new DispatcherTimer();
        /// <summary>
        /// Built on first read and then reused, so every binding that reads this property gets the
        /// same command instance.
        /// </summary>
        public DelegateCommand ClearSearchTextCommand => _clearSearchTextCommand ?? (_clearSearchTextCommand = new DelegateCommand(OnClearSearchText));

        private void OnClearSearchText() => SearchText = string.Empty;

        /// <summary>
        /// Placeholder title that OnDialogOpened replaces with the translated dialog title followed
        /// by the application version.
        /// </summary>
        private string _title = "ตั้งค่าหน้าขาย";
        private string _searchText = string.Empty;
        private bool _isInitial;
        private string _shopDisplayTemplate;
        private string _orderTemplate;
        private bool _isShowProductImage;
        private bool _isShowOrderImage;
        private bool _isShowProductCode;
        private bool _enableShowProductUnitPrice;
        private bool _isSearchStaffWithNumPadDefault;
        private bool _isFixedSelectedActualStaffUtilExitSale;
        private bool _useHighProductImageResolution;
        private bool _hideZeroPriceOrderInReceipt;
        private bool _isEnableDashboardAsDefaultPage;
        private bool _isShowProductStock;
        private bool _isEnableQueueReceipt;
        private bool _isUseQueuePauseSale;
        private bool _isOrderUseQueuePauseSale;
        private bool _isEnableQueueOrder;
        private bool _isEnableQueuePauseSale;
        private bool _isOpenMemberViewAutomatic;
        private bool _isSaveStaffInBill;
        private PermissionData _permission;
        private List<ContentModeProductData> _contentModeProductImageList;
        /// <summary>
        /// Starts at "1", one of the seven values in PaymentChannelTabList. OnDialogOpened
        /// overwrites it with the stored tab, and OnResetSettings sets it back to "1".
        /// </summary>
        private string _selectedDefaultPaymentTab = "1";
        private List<RoundingRuleCondition> _numberCeilingConditionList;
        private List<RoundingRuleCondition> _discountRoundingConditionList;
        private RoundingRuleCondition _selectedCeilingCondition;
        private RoundingRuleCondition _selectedCeilingOrderPriceCondition;
        private List<RoundingValue> _roundingValues;
        private string _orderPriceRoundingExampleOne;
        private string _orderPriceRoundingExampleOneDown;
        private string _orderPriceRoundingExampleTwo;
        private string _orderPriceRoundingExampleTwoDown;
        private string _orderPriceRoundingExampleThree;
        private string _orderPriceRoundingExampleThreeDown;
        private string _orderPriceRoundingExampleFour;
        private string _orderPriceRoundingExampleFourDown;
        private string _roundingExampleOne;
        private string _roundingExampleOneDown;
        private string _roundingExampleTwo;
        private string _roundingExampleTwoDown;
        private string _roundingExampleThree;
        private string _roundingExampleThreeDown;
        private string _roundingExampleFour;
        private string _roundingExampleFourDown;
        private RoundingValue _selectedRoundingValue;
        private RoundingValue _selectedOrderPriceRoundingValue;
        private RoundingRuleCondition _selectedOrderDiscountCondition;
        private RoundingValue _selectedOrderDiscountRoundingValue;
        private RoundingRuleCondition _selectedBillDiscountCondition;
        private RoundingValue _selectedBillDiscountRoundingValue;

        /// <summary>
        /// Get-only collections that BuildDiscountExamples clears and refills in place. Because the
        /// instance never changes, a bound list sees each Clear and Add as a collection change
        /// without needing a new property-changed notification.
        /// </summary>
        public ObservableCollection<string> OrderDiscountRoundingExamples { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> BillDiscountRoundingExamples { get; } = new ObservableCollection<string>();
        private ContentModeProductData _selectedContentModeProductImage;
        private string _selectedContentModeDescription;
        private List<FontScale> _fontScaleList;
        private FontScale _selectedFontScale;
        private List<FontScale> _categoryLabelFontSizeList;
        private FontScale _selectedCategoryLabelFontSize;
        private List<string> _queuePrefixList;
        private List<string> _fontFamilyList;
        private int _defaultCustomerAmountPerTable;
        private string _selectedQueueReceiptPrefix;
        private string _selectedQueueOrderPrefix;
        private string _selectedQueuePausePrefix;
        private string _selectedFontFamily;
        private List<ShopPanelRatio> _shopPanelRatioList;
        private ShopPanelRatio _selectedShopPanelRatio;
        private List<ColumnSize> _columnProductTypeList;
        private ColumnSize _selectedColumnProductType;
        private int _columnProductWidth;
        private int _columnProductHeight;
        /// <summary>
        /// Value used only until a column size is applied. SetSizeColumn, the type 4 branch of the
        /// ColumnProductWidth setter and OnResetSettings all overwrite it.
        /// </summary>
        private int _productImageHeight = 73;
        private List<StringData> _enterKeyActionList;
        private StringData _selectedEnterKeyAction;
        private List<StringData> _scaleBarCodeInReceipt;
        private StringData _selectedScaleBarCodeInReceipt;
        private List<StringData> _sortOrderInCartList;
        private StringData _selectedSortOrderInCart;
        private List<StringData> _toppingDisplayLayoutList;
        private StringData _selectedToppingDisplayLayout;
        private bool _isEnablePaymentSuccessSound;
        private bool _isEnableQueueSound;
        private bool _isShowPromotionLayout;
        private bool _isShowManageGroupOrderLayout;
        private bool _isShowOnlySelectedCategory;
        private bool _showSubCategoriesSeparately;
        private bool _isEnableExactProductSearch;
        private bool _isEnableIDCard;
        private bool _isEnableFingerPrint;
        private bool _isEnableAutoSaveReceiptImage;
        private int _networkAutoRetryCount;
        private int _networkRetryDelayMs;
        private bool _isShowStockUnitInReceipt;
        private bool _isEnableShopAnimation;
        private bool _isAutoFullscreenAtStartup;
        private bool _isShowFullProductNameInOrderCart;
        private bool _isEnableAutoPrintInPreview;
        private bool _isQuickToolbarExpanded;
        private bool _isAlwaysUseGeneratedPauseSaleName;
        private bool _isEnableReceiptOrderHeader;
        private bool _isEnableOnlineUnLockScreen;
        private bool _autoClearOrderWhenLockScreen;
        private bool _isPaymentSuccessSoundDefault;
        private string _paymentSuccessSoundPath;
        private string _displaySoundPath;
        /// <summary>
        /// Holds the shared settings object once OnDialogOpened assigns it. Until then it is null,
        /// which is why the constructor builds only lists.
        /// </summary>
        private SolveNorettings _solveNorettings;
        private Model.Shop _shopSetting;
        private string _timeoutRequest;
        /// <summary>
        /// JSON text of the technical printer options, shown in a text box that stays read-only
        /// until the click counter below unlocks it. OnSaveSettings copies it into SolveNorettings.
        /// </summary>
        private string _technicalPrinterDebounceTimes;
        private bool _isPrinterDebounceTextBoxReadOnly = true;
        /// <summary>
        /// Counts clicks on TechnicalPrinterConfigClickCommand. After ten clicks the text box
        /// becomes editable. ResetTechnicalConfiguration sets the count back to zero.
        /// </summary>
        private int _technicalPrinterConfigClickCount = 0;
        private DelegateCommand _TechnicalPrinterConfigClickCommand;
        private string _timeoutCloseSuccessDialog;
        /// <summary>
        /// Used once, in OnDialogOpened, to load ShopSetting.
        /// </summary>
        public Services.RealmManager _realmManager = new Services.RealmManager();

        /// <summary>
        /// Inactivity handling is turned off for as long as the dialog lives and restored in
        /// OnDialogClosed. The option lists are built here so that OnDialogOpened and
        /// OnResetSettings can look up their entries. Setters that write into SolveNorettings must
        /// not run before OnDialogOpened has assigned it.
        /// </summary>
        public ShopSettingViewModel(IEventAggregator ea, IDialogService dialogService, Services.IShopsRepository repository)
        {
            _ea = ea;
            _dialogService = dialogService;
            _repository = repository;
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = true;

            // The log directory sits under the user's local application data folder. Files roll
            // daily and also when one reaches 1 GB, and Serilog keeps at most 14 files.
            string logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\OBLAREX\Logs";
            _log = new Serilog.LoggerConfiguration()
                .WriteTo.File(path: System.IO.Path.Combine(logPath, "log.txt"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1073741824, // 1 GB
                rollingInterval: Serilog.RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 14)
                .CreateLogger();

            // These commands are created eagerly here. The ones declared further down, such as
            // ToggleShowReceiptOrderHeaderCommand, are created lazily on first read. Either way
            // each view model ends up with one instance per command.
            ToggleSearchStaffWithNumPadDefaultCommand = new DelegateCommand(OnToggleSearchStaffWithNumPadDefaultCommand);
            ToggleFixedSelectedActualStaffUtilExitSaleCommand = new DelegateCommand(OnToggleFixedSelectedActualStaffUtilExitSale);
            ToggleUseHighImageResolutionCommand = new DelegateCommand(OnToggleUseHighImageResolution);
            ToggleEnableDashboardAsDefaultPageCommand = new DelegateCommand(OnToggleEnableDashboardAsDefaultPage);
            ToggleShowProductImageCommand = new DelegateCommand(OnToggleShowProductImage);
            ToggleShowOrderImageCommand = new DelegateCommand(OnToggleShowOrderImage);
            ToggleShowProductCodeCommand = new DelegateCommand(OnToggleShowProductCode);
            ToggleShowProductStockCommand = new DelegateCommand(OnToggleShowProductStock);
            ToggleEnablePaymentSuccessSoundCommand = new DelegateCommand(OnToggleEnablePaymentSuccessSound);
            ToggleEnableQueueSoundCommand = new DelegateCommand(OnToggleEnableQueueSound);
            ToggleEnableIDCardCommand = new DelegateCommand(OnToggleEnableIDCard);
            ToggleEnableFingerPrintCommand = new DelegateCommand(OnToggleEnableFingerPrint);
            ToggleEnableOnlineUnLockScreenCommand = new DelegateCommand(OnToggleEnableOnlineUnLockScreen);
            ToggleAutoClearOrderWhenLockScreenCommand = new DelegateCommand(OnToggleAutoClearOrderWhenLockScreen);
            OpenLockScreenSettingsCommand = new DelegateCommand(OnOpenLockScreenSettings);
            ToggleEnablePromotionLayoutCommand = new DelegateCommand(OnToggleEnablePromotionLayout);
            ToggleEnableManageGroupOrderLayoutCommand = new DelegateCommand(OnToggleEnableManageGroupOrderLayout);
            ToggleEnableShowOnlySelectedCategoryCommand = new DelegateCommand(OnToggleEnableShowOnlySelectedCategory);
            ToggleShowSubCategoriesSeparatelyCommand = new DelegateCommand(OnToggleShowSubCategoriesSeparately);
            ToggleEnableExactProductSearchCommand = new DelegateCommand(OnToggleEnableExactProductSearch);
            OpenHelpSubCategoriesSeparatelyCommand = new DelegateCommand(OnOpenHelpSubCategoriesSeparately);
            ToggleEnableQueueReceiptCommand = new DelegateCommand(OnToggleEnableQueueReceipt);
            ToggleEnableQueueOrderCommand = new DelegateCommand(OnToggleEnableQueueOrder);
            ToggleEnableQueuePauseSaleCommand = new DelegateCommand(OnToggleEnableQueuePauseSale);
            ToggleOpenMemberViewAutomaticCommand = new DelegateCommand(OnToggleEnableOpenMemberViewAutomatic);
            ToggleSaveStaffInBillCommand = new DelegateCommand(OnToggleSaveStaffInBill);
            ToggleHideZeroPriceOrderInReceiptCommand = new DelegateCommand(OnToggleHideZeroPriceOrderInReceipt);
            ToggleShowProductUnitPriceCommand = new DelegateCommand(OnToggleShowProductUnitPrice);
            SelectedShopDisplayTemplateCommand = new DelegateCommand<string>(OnSelectedShopDisplayTemplate);
            SelectedOrderTemplateCommand = new DelegateCommand<string>(OnSelectedOrderTemplate);
            BrowseSoundFileCommand = new DelegateCommand(OnBrowseSoundFile);
            ResetSettingsCommand = new DelegateCommand(OnResetSettings);
            // Save and Apply both run OnSaveSettings. Apply passes isSaveAndClose false, so the
            // settings are persisted and the change event is published but RequestClose is never
            // raised and the dialog stays open.
            SaveSettingsCommand = new DelegateCommand(() => OnSaveSettings());
            ApplySettingsCommand = new DelegateCommand(() => OnSaveSettings(isSaveAndClose: false));
            CancelCommand = new DelegateCommand(OnCancel);

            // These list initialisers only assign list properties, whose setters touch neither
            // SolveNorettings nor the broadcasts, so they are safe before the settings are
            // loaded.
            InitialShopPanelRatioData();
            InitialContentModeImageData();
            InitialFontSizeScaleData();
            InitialCategoryLabelFontSizeData();
            InitialSortOrderInCartList();
            InitialToppingDisplayLayoutList();
            InitialFontFamilyData();
            InitialQueuePrefixData();
            InitialColumnSizeProductData();
            InitialEnterKeyActionData();
            InitialScaleBarcodeInReceipt();
            InitialNumberCeilingCondition();
            InitialRoundingValue();

        }

        private void OnApplySettings()
        {

        }

        /// <summary>
        /// Public so the view can bind to it. OnDialogOpened sets it to true before loading stored
        /// values and back to false after the last one. The five Broadcast methods check it first
        /// thing.
        /// </summary>
        public bool isInitial
        {
            get => _isInitial;
            set => SetProperty(ref _isInitial, value);
        }

        /// <summary>
        /// Like OrderTemplate, this is not written into SolveNorettings until OnSaveSettings,
        /// which first compares the stored template with this value to set
        /// isShopDisplayTemplateChange.
        /// </summary>
        public string ShopDisplayTemplate
        {
            get => _shopDisplayTemplate;
            set => SetProperty(ref _shopDisplayTemplate, value);
        }

        public string OrderTemplate
        {
            get => _orderTemplate;
            set => SetProperty(ref _orderTemplate, value);
        }

        /// <summary>
        /// Besides the immediate write, this reapplies the current column type through
        /// SetSizeColumn, because the product image height depends on whether images are shown.
        /// Example: a 230 by 250 column gives an image height of 230 with images and 250 - 62 = 188
        /// without. SetSizeColumn ignores a null column type.
        /// </summary>
        public bool isShowProductImage
        {
            get => _isShowProductImage;
            set
            {
                SetProperty(ref _isShowProductImage, value);
                SolveNorettings.isShowProductImage = value;
                SetSizeColumn(SelectedColumnProductType);
                SendTrackAnlytics($"ShowProductImage");
            }
        }

        public bool isShowOrderImage
        {
            get => _isShowOrderImage;
            set
            {
                SetProperty(ref _isShowOrderImage, value);
                SolveNorettings.isShowOrderImage = value;
                SendTrackAnlytics($"ShowOrderImage");
            }
        }

        public bool isShowProductCode
        {
            get => _isShowProductCode;
            set
            {
                SetProperty(ref _isShowProductCode, value);
                SolveNorettings.isShowProductCode = value;
                SendTrackAnlytics($"ShowProductCode");
            }
        }

        /// <summary>
        /// Also copied again by OnSaveSettings, so the stored value is the same whether the dialog
        /// is saved or only closed.
        /// </summary>
        public bool enableShowProductUnitPrice
        {
            get => _enableShowProductUnitPrice;
            set
            {
                SetProperty(ref _enableShowProductUnitPrice, value);
                SolveNorettings.enableShowProductUnitPrice = value;
            }
        }

        public bool isSearchStaffWithNumPadDefault
        {
            get => _isSearchStaffWithNumPadDefault;
            set
            {
                SetProperty(ref _isSearchStaffWithNumPadDefault, value);
                SolveNorettings.isSearchStaffWithNumPadDefault = value;
            }
        }

        public bool isFixedSelectedActualStaffUtilExitSale
        {
            get => _isFixedSelectedActualStaffUtilExitSale;
            set
            {
                SetProperty(ref _isFixedSelectedActualStaffUtilExitSale, value);
                SolveNorettings.isFixedSelectedActualStaffUtilExitSale = value;
            }
        }

        public bool useHighProductImageResolution
        {
            get => _useHighProductImageResolution;
            set
            {
                SetProperty(ref _useHighProductImageResolution, value);
                SolveNorettings.useHighProductImageResolution = value;
            }
        }

        public bool hideZeroPriceOrderInReceipt
        {
            get => _hideZeroPriceOrderInReceipt;
            set
            {
                SetProperty(ref _hideZeroPriceOrderInReceipt, value);
                SolveNorettings.hideZeroPriceOrderInReceipt = value;
            }
        }

        /// <summary>
        /// Unlike the neighbouring setters, this one does not write into SolveNorettings.
        /// OnSaveSettings compares the stored value with this one to decide whether the sales
        /// screen must be rebuilt, and writing it here would make them equal before that check.
        /// </summary>
        public bool isEnableDashboardAsDefaultPage
        {
            get => _isEnableDashboardAsDefaultPage;
            set
            {
                SetProperty(ref _isEnableDashboardAsDefaultPage, value);
            }
        }

        /// <summary>
        /// Can only become true with stock access. Without it, the alert is shown and both the
        /// field and SolveNorettings are forced to false. Turning it off never prompts.
        /// OnDialogOpened assigns the stored value through here, so a stored true without access
        /// shows the alert on open and clears the setting.
        /// </summary>
        public bool isShowProductStock
        {
            get => _isShowProductStock;
            set
            {
                // A null Permission makes the condition false, so it counts as no stock access.
                // The && short-circuits, so CheckPermission and its alert run only when the value
                // being set is true.
                if (value && CheckPermission(Permission?.stock_access == true))
                {
                    SolveNorettings.isShowProductStock = true;
                    SetProperty(ref _isShowProductStock, true);
                }
                else
                {
                    SolveNorettings.isShowProductStock = false;
                    SetProperty(ref _isShowProductStock, false);
                }
                SendTrackAnlytics($"ShowProductStock");
            }
        }

        public bool isEnableQueueReceipt
        {
            get => _isEnableQueueReceipt;
            set
            {
                SetProperty(ref _isEnableQueueReceipt, value);
                SolveNorettings.isEnableQueueReceipt = value;
                SendTrackAnlytics($"EnableQueueReceipt");
            }
        }

        /// <summary>
        /// Turning this on also turns on isEnableQueuePauseSale. OnSaveSettings does not copy this
        /// flag, so this setter's write is its only way into SolveNorettings.
        /// </summary>
        public bool isUseQueuePauseSale
        {
            get => _isUseQueuePauseSale;
            set
            {
                SetProperty(ref _isUseQueuePauseSale, value);
                if (value)
                {
                    isEnableQueuePauseSale = true;
                }
                SolveNorettings.isUseQueuePauseSale = value;
            }
        }

        /// <summary>
        /// Behaves like isUseQueuePauseSale: turning it on forces isEnableQueuePauseSale on.
        /// OnSaveSettings does not copy this flag either, so this setter's write is the only way it
        /// reaches SolveNorettings.
        /// </summary>
        public bool isOrderUseQueuePauseSale
        {
            get => _isOrderUseQueuePauseSale;
            set
            {
                SetProperty(ref _isOrderUseQueuePauseSale, value);
                if (value)
                {
                    isEnableQueuePauseSale = true;
                }
                SolveNorettings.isOrderUseQueuePauseSale = value;
            }
        }

        public bool isEnableQueueOrder
        {
            get => _isEnableQueueOrder;
            set
            {
                SetProperty(ref _isEnableQueueOrder, value);
                SolveNorettings.isEnableQueueOrder = value;
                SendTrackAnlytics($"EnableQueueOrder");
            }
        }

        /// <summary>
        /// Turning this off also clears both dependent flags. Their setters force this one on only
        /// when they receive true, so clearing them does not loop back here. Turning this on leaves
        /// the dependent flags as they are.
        /// </summary>
        public bool isEnableQueuePauseSale
        {
            get => _isEnableQueuePauseSale;
            set
            {
                SetProperty(ref _isEnableQueuePauseSale, value);
                if (!value)
                {
                    isUseQueuePauseSale = false;
                    isOrderUseQueuePauseSale = false;
                }
                SolveNorettings.isEnableQueuePauseSale = value;
            }
        }

        public bool isOpenMemberViewAutomatic
        {
            get => _isOpenMemberViewAutomatic;
            set
            {
                SetProperty(ref _isOpenMemberViewAutomatic, value);
                SolveNorettings.isOpenMemberViewAutomatic = value;
                SendTrackAnlytics($"EnableOpenMemberViewAutomatic");
            }
        }

        public bool isSaveStaffInBill
        {
            get => _isSaveStaffInBill;
            set
            {
                SetProperty(ref _isSaveStaffInBill, value);
                SolveNorettings.isSaveStaffInBill = value;
                SendTrackAnlytics($"EnableSaveStaffInBill");
            }
        }

        /// <summary>
        /// Each toggle handler assigns the negated property rather than the field, so the setter's
        /// side effects run. Those include the write into SolveNorettings, analytics and, for some
        /// properties, permission checks or refresh flags.
        /// </summary>
        private void OnToggleShowProductUnitPrice()
        {
            enableShowProductUnitPrice = !enableShowProductUnitPrice;
        }

        private void OnToggleSearchStaffWithNumPadDefaultCommand()
        {
            isSearchStaffWithNumPadDefault = !isSearchStaffWithNumPadDefault;
        }

        private void OnToggleFixedSelectedActualStaffUtilExitSale()
        {
            isFixedSelectedActualStaffUtilExitSale = !isFixedSelectedActualStaffUtilExitSale;
        }

        private void OnToggleUseHighImageResolution()
        {
            useHighProductImageResolution = !useHighProductImageResolution;
        }

        private void OnToggleHideZeroPriceOrderInReceipt()
        {
            hideZeroPriceOrderInReceipt = !hideZeroPriceOrderInReceipt;
        }

        private void OnToggleEnableDashboardAsDefaultPage()
        {
            isEnableDashboardAsDefaultPage = !isEnableDashboardAsDefaultPage;
        }

        /// <summary>
        /// Read by the isShowProductStock setter. OnDialogOpened assigns it before loading
        /// isShowProductStock, so the permission check on open sees the current permission.
        /// </summary>
        public PermissionData Permission
        {
            get => _permission;
            set => SetProperty(ref _permission, value);
        }

        public List<ContentModeProductData> ContentModeProductImageList
        {
            get => _contentModeProductImageList;
            set => SetProperty(ref _contentModeProductImageList, value);
        }

        public string SelectedDefaultPaymentTab
        {
            get => _selectedDefaultPaymentTab;
            set => SetProperty(ref _selectedDefaultPaymentTab, value);
        }

        /// <summary>
        /// A new list is built on every read. The entries are strings so they compare directly with
        /// SelectedDefaultPaymentTab and the stored DefaultPaymentChannelTab.
        /// </summary>
        public List<string> PaymentChannelTabList => new List<string> { "1", "2", "3", "4", "5", "6", "7" };

        public List<RoundingRuleCondition> NumberCeilingConditionList
        {
            get => _numberCeilingConditionList;
            set => SetProperty(ref _numberCeilingConditionList, value);
        }

        public List<RoundingRuleCondition> DiscountRoundingConditionList
        {
            get => _discountRoundingConditionList;
            set => SetProperty(ref _discountRoundingConditionList, value);
        }

        /// <summary>
        /// The preview strings need both a condition and a rounding value. This setter and
        /// SelectedRoundingValue each recompute only when the other half is already set, so
        /// whichever is assigned second produces the first preview. In OnDialogOpened the condition
        /// comes first, so the previews appear when the value is loaded.
        /// </summary>
        public RoundingRuleCondition SelectedCeilingCondition
        {
            get => _selectedCeilingCondition;
            set
            {
                SetProperty(ref _selectedCeilingCondition, value);
                if (SelectedRoundingValue != null)
                {
                    AdjustRoundingValue(value, SelectedRoundingValue);
                }
            }
        }

        /// <summary>
        /// Same pairing as SelectedCeilingCondition, but with SelectedOrderPriceRoundingValue, and
        /// it fills the OrderPrice preview strings through AdjustOrderPriceRoundingValue.
        /// </summary>
        public RoundingRuleCondition SelectedCeilingOrderPriceCondition
        {
            get => _selectedCeilingOrderPriceCondition;
            set
            {
                SetProperty(ref _selectedCeilingOrderPriceCondition, value);
                if (SelectedOrderPriceRoundingValue != null)
                {
                    AdjustOrderPriceRoundingValue(value, SelectedOrderPriceRoundingValue);
                }
            }
        }

        public List<RoundingValue> RoundingValues
        {
            get => _roundingValues;
            set => SetProperty(ref _roundingValues, value);
        }

        /// <summary>
        /// The eight OrderPriceRoundingExample strings and the eight RoundingExample strings below
        /// are written only by AdjustOrderPriceRoundingValue and AdjustRoundingValue. They hold a
        /// direction symbol and a rounded amount, such as "&gt; 0.25".
        /// </summary>
        public string OrderPriceRoundingExampleOne
        {
            get => _orderPriceRoundingExampleOne;
            set => SetProperty(ref _orderPriceRoundingExampleOne, value);
        }

        public string OrderPriceRoundingExampleOneDown
        {
            get => _orderPriceRoundingExampleOneDown;
            set => SetProperty(ref _orderPriceRoundingExampleOneDown, value);
        }

        public string OrderPriceRoundingExampleTwo
        {
            get => _orderPriceRoundingExampleTwo;
            set => SetProperty(ref _orderPriceRoundingExampleTwo, value);
        }

        public string OrderPriceRoundingExampleTwoDown
        {
            get => _orderPriceRoundingExampleTwoDown;
            set => SetProperty(ref _orderPriceRoundingExampleTwoDown, value);
        }

        public string OrderPriceRoundingExampleThree
        {
            get => _orderPriceRoundingExampleThree;
            set => SetProperty(ref _orderPriceRoundingExampleThree, value);
        }

        public string OrderPriceRoundingExampleThreeDown
        {
            get => _orderPriceRoundingExampleThreeDown;
            set => SetProperty(ref _orderPriceRoundingExampleThreeDown, value);
        }

        public string OrderPriceRoundingExampleFour
        {
            get => _orderPriceRoundingExampleFour;
            set => SetProperty(ref _orderPriceRoundingExampleFour, value);
        }

        public string OrderPriceRoundingExampleFourDown
        {
            get => _orderPriceRoundingExampleFourDown;
            set => SetProperty(ref _orderPriceRoundingExampleFourDown, value);
        }

        public string RoundingExampleOne
        {
            get => _roundingExampleOne;
            set => SetProperty(ref _roundingExampleOne, value);
        }

        public string RoundingExampleOneDown
        {
            get => _roundingExampleOneDown;
            set => SetProperty(ref _roundingExampleOneDown, value);
        }

        public string RoundingExampleTwo
        {
            get => _roundingExampleTwo;
            set => SetProperty(ref _roundingExampleTwo, value);
        }

        public string RoundingExampleTwoDown
        {
            get => _roundingExampleTwoDown;
            set => SetProperty(ref _roundingExampleTwoDown, value);
        }

        public string RoundingExampleThree
        {
            get => _roundingExampleThree;
            set => SetProperty(ref _roundingExampleThree, value);
        }

        public string RoundingExampleThreeDown
        {
            get => _roundingExampleThreeDown;
            set => SetProperty(ref _roundingExampleThreeDown, value);
        }

        public string RoundingExampleFour
        {
            get => _roundingExampleFour;
            set => SetProperty(ref _roundingExampleFour, value);
        }

        public string RoundingExampleFourDown
        {
            get => _roundingExampleFourDown;
            set => SetProperty(ref _roundingExampleFourDown, value);
        }

        /// <summary>
        /// Passes the new value straight to AdjustRoundingValue, which reads its value through
        /// GetDivideValue. OnDialogOpened replaces a failed lookup with RoundingValues[0].
        /// </summary>
        public RoundingValue SelectedRoundingValue
        {
            get => _selectedRoundingValue;
            set
            {
                SetProperty(ref _selectedRoundingValue, value);
                if (SelectedCeilingCondition != null)
                {
                    AdjustRoundingValue(SelectedCeilingCondition, value);
                }
            }
        }

        public RoundingValue SelectedOrderPriceRoundingValue
        {
            get => _selectedOrderPriceRoundingValue;
            set
            {
                SetProperty(ref _selectedOrderPriceRoundingValue, value);
                if (SelectedCeilingOrderPriceCondition != null)
                {
                    AdjustOrderPriceRoundingValue(SelectedCeilingOrderPriceCondition, value);
                }
            }
        }

        /// <summary>
        /// Delegates to Utility.Instance.GetDivideValue. The preview arithmetic multiplies a sample
        /// by this number, rounds to a whole number and divides back. A divide value of d therefore
        /// snaps samples to multiples of 1/d.
        /// </summary>
        private double GetDivideValue(RoundingValue roundingValue)
        {
            return Utility.Instance.GetDivideValue(roundingValue.value);
        }

        /// <summary>
        /// Returns "&gt;" when the rounded amount is larger than the sample, "&lt;" when it is
        /// smaller and "=" when they are equal. Example: (0.13, 0.25) gives "&gt;", (0.38, 0.25)
        /// gives "&lt;".
        /// </summary>
        private string GetSymbolRounding(double first, double second)
        {
            if (first < second)
            {
                return ">";
            }
            else if (first > second)
            {
                return "<";
            }
            return "=";
        }

        /// <summary>
        /// For a divide value of 4, ForceUp gives 0.13 -&gt; ceil(0.52)/4 = 0.25, 0.38 -&gt; 0.5
        /// and 0.63 -&gt; 0.75. ForceDown gives 0, 0.25 and 0.5. ForceAuto uses sample pairs on
        /// either side of each midpoint: 0.12 -&gt; round(0.48)/4 = 0, but 0.13 -&gt; round(0.52)/4
        /// = 0.25. ForceUp and ForceDown set only the first three strings, and NoAdjust or an
        /// unmatched number sets none, so the other strings keep what an earlier call wrote.
        /// </summary>
        private void AdjustRoundingValue(RoundingRuleCondition condition, RoundingValue rounding)
        {
            RoundingRuleCondition.Type type = (RoundingRuleCondition.Type)condition.value;
            switch (type)
            {
                case RoundingRuleCondition.Type.ForceUp:
                    double numberOneForceUpSample_1 = (Math.Ceiling(0.13 * GetDivideValue(rounding)) / GetDivideValue(rounding));
                    double numberTwoForceUpSample_1 = (Math.Ceiling(0.38 * GetDivideValue(rounding)) / GetDivideValue(rounding));
                    double numberThreeForceUpSample_1 = (Math.Ceiling(0.63 * GetDivideValue(rounding)) / GetDivideValue(rounding));

                    // The amounts are formatted with the current culture through interpolation.
                    // They can therefore show a comma as the decimal separator, unlike
                    // DescribeRounding, which uses the invariant culture and two fixed decimals.
                    RoundingExampleOne = $"{GetSymbolRounding(0.13, numberOneForceUpSample_1)} {numberOneForceUpSample_1}";
                    RoundingExampleTwo = $"{GetSymbolRounding(0.38, numberTwoForceUpSample_1)} {numberTwoForceUpSample_1}";
                    RoundingExampleThree = $"{GetSymbolRounding(0.63, numberThreeForceUpSample_1)} {numberThreeForceUpSample_1}";
                    break;
                case RoundingRuleCondition.Type.ForceDown:
                    double numberOneForceDownSample_1 = (Math.Floor(0.13 * GetDivideValue(rounding)) / GetDivideValue(rounding));
                    double numberTwoForceDownSample_1 = (Math.Floor(0.38 * GetDivideValue(rounding)) / GetDivideValue(rounding));
                    double numberThreeForceDownSample_1 = (Math.Floor(0.63 * GetDivideValue(rounding)) / GetDivideValue(rounding));

                    RoundingExampleOne = $"{GetSymbolRounding(0.13, numberOneForceDownSample_1)} {numberOneForceDownSample_1}";
                    RoundingExampleTwo = $"{GetSymbolRounding(0.38, numberTwoForceDownSample_1)} {numberTwoForceDownSample_1}";
                    RoundingExampleThree = $"{GetSymbolRounding(0.63, numberThreeForceDownSample_1)} {numberThreeForceDownSample_1}";
                    break;
                case RoundingRuleCondition.Type.ForceAuto:

                    // MidpointRounding.AwayFromZero makes an exact half round up for these
                    // positive samples. The Down samples (0.12, 0.37, 0.62, 0.87) sit just below
                    // the Up samples (0.13, 0.38, 0.63, 0.88), so the two sets show both sides of
                    // each rounding boundary.
                    var numberOneDownSample = Math.Round((0.12 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding);
                    var numberTwoDownSample = Math.Round((0.37 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding);
                    var numberThreeDownSample = Math.Round((0.62 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding);
                    var numberFourDownSample = Math.Round((0.87 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding);

                    double numberOneUpSample = (Math.Round((0.13 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding));
                    double numberTwoUpSample = (Math.Round((0.38 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding));
                    double numberThreeUpSample = (Math.Round((0.63 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding));
                    double numberFourUpSample = (Math.Round((0.88 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding));

                    RoundingExampleOne = $"{GetSymbolRounding(0.13, numberOneUpSample)} {numberOneUpSample}";
                    RoundingExampleTwo = $"{GetSymbolRounding(0.38, numberTwoUpSample)} {numberTwoUpSample}";
                    RoundingExampleThree = $"{GetSymbolRounding(0.63, numberThreeUpSample)} {numberThreeUpSample}";
                    RoundingExampleFour = $"{GetSymbolRounding(0.88, numberFourUpSample)} {numberFourUpSample}";

                    RoundingExampleOneDown = $"{GetSymbolRounding(0.12, numberOneDownSample)} {numberOneDownSample}";
                    RoundingExampleTwoDown = $"{GetSymbolRounding(0.37, numberTwoDownSample)} {numberTwoDownSample}";
                    RoundingExampleThreeDown = $"{GetSymbolRounding(0.62, numberThreeDownSample)} {numberThreeDownSample}";
                    RoundingExampleFourDown = $"{GetSymbolRounding(0.87, numberFourDownSample)} {numberFourDownSample}";
                    break;
                case RoundingRuleCondition.Type.NoAdjust:
                    break;
            }
        }

        /// <summary>
        /// Uses the same arithmetic, samples and gaps as AdjustRoundingValue but writes the
        /// OrderPrice strings. A change to one method's rules needs the same change in the other,
        /// or the two previews will disagree.
        /// </summary>
        private void AdjustOrderPriceRoundingValue(RoundingRuleCondition condition, RoundingValue rounding)
        {
            RoundingRuleCondition.Type type = (RoundingRuleCondition.Type)condition.value;
            switch (type)
            {
                case RoundingRuleCondition.Type.ForceUp:
                    double numberOneForceUpSample_1 = (Math.Ceiling(0.13 * GetDivideValue(rounding)) / GetDivideValue(rounding));
                    double numberTwoForceUpSample_1 = (Math.Ceiling(0.38 * GetDivideValue(rounding)) / GetDivideValue(rounding));
                    double numberThreeForceUpSample_1 = (Math.Ceiling(0.63 * GetDivideValue(rounding)) / GetDivideValue(rounding));

                    OrderPriceRoundingExampleOne = $"{GetSymbolRounding(0.13, numberOneForceUpSample_1)} {numberOneForceUpSample_1}";
                    OrderPriceRoundingExampleTwo = $"{GetSymbolRounding(0.38, numberTwoForceUpSample_1)} {numberTwoForceUpSample_1}";
                    OrderPriceRoundingExampleThree = $"{GetSymbolRounding(0.63, numberThreeForceUpSample_1)} {numberThreeForceUpSample_1}";
                    break;
                case RoundingRuleCondition.Type.ForceDown:
                    double numberOneForceDownSample_1 = (Math.Floor(0.13 * GetDivideValue(rounding)) / GetDivideValue(rounding));
                    double numberTwoForceDownSample_1 = (Math.Floor(0.38 * GetDivideValue(rounding)) / GetDivideValue(rounding));
                    double numberThreeForceDownSample_1 = (Math.Floor(0.63 * GetDivideValue(rounding)) / GetDivideValue(rounding));

                    OrderPriceRoundingExampleOne = $"{GetSymbolRounding(0.13, numberOneForceDownSample_1)} {numberOneForceDownSample_1}";
                    OrderPriceRoundingExampleTwo = $"{GetSymbolRounding(0.38, numberTwoForceDownSample_1)} {numberTwoForceDownSample_1}";
                    OrderPriceRoundingExampleThree = $"{GetSymbolRounding(0.63, numberThreeForceDownSample_1)} {numberThreeForceDownSample_1}";
                    break;
                case RoundingRuleCondition.Type.ForceAuto:

                    var numberOneDownSample = Math.Round((0.12 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding);
                    var numberTwoDownSample = Math.Round((0.37 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding);
                    var numberThreeDownSample = Math.Round((0.62 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding);
                    var numberFourDownSample = Math.Round((0.87 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding);

                    double numberOneUpSample = (Math.Round((0.13 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding));
                    double numberTwoUpSample = (Math.Round((0.38 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding));
                    double numberThreeUpSample = (Math.Round((0.63 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding));
                    double numberFourUpSample = (Math.Round((0.88 * GetDivideValue(rounding)), MidpointRounding.AwayFromZero) / GetDivideValue(rounding));

                    OrderPriceRoundingExampleOne = $"{GetSymbolRounding(0.13, numberOneUpSample)} {numberOneUpSample}";
                    OrderPriceRoundingExampleTwo = $"{GetSymbolRounding(0.38, numberTwoUpSample)} {numberTwoUpSample}";
                    OrderPriceRoundingExampleThree = $"{GetSymbolRounding(0.63, numberThreeUpSample)} {numberThreeUpSample}";
                    OrderPriceRoundingExampleFour = $"{GetSymbolRounding(0.88, numberFourUpSample)} {numberFourUpSample}";

                    OrderPriceRoundingExampleOneDown = $"{GetSymbolRounding(0.12, numberOneDownSample)} {numberOneDownSample}";
                    OrderPriceRoundingExampleTwoDown = $"{GetSymbolRounding(0.37, numberTwoDownSample)} {numberTwoDownSample}";
                    OrderPriceRoundingExampleThreeDown = $"{GetSymbolRounding(0.62, numberThreeDownSample)} {numberThreeDownSample}";
                    OrderPriceRoundingExampleFourDown = $"{GetSymbolRounding(0.87, numberFourDownSample)} {numberFourDownSample}";
                    break;
                case RoundingRuleCondition.Type.NoAdjust:
                    break;
            }
        }

        /// <summary>
        /// Unlike the ceiling selectors, the four discount selectors always call
        /// BuildDiscountExamples and leave the null checks to it. A half-filled pair therefore
        /// empties the example list instead of keeping stale lines.
        /// </summary>
        public RoundingRuleCondition SelectedOrderDiscountCondition
        {
            get => _selectedOrderDiscountCondition;
            set
            {
                SetProperty(ref _selectedOrderDiscountCondition, value);
                BuildDiscountExamples(value, SelectedOrderDiscountRoundingValue, OrderDiscountRoundingExamples);
            }
        }

        public RoundingValue SelectedOrderDiscountRoundingValue
        {
            get => _selectedOrderDiscountRoundingValue;
            set
            {
                SetProperty(ref _selectedOrderDiscountRoundingValue, value);
                BuildDiscountExamples(SelectedOrderDiscountCondition, value, OrderDiscountRoundingExamples);
            }
        }

        public RoundingRuleCondition SelectedBillDiscountCondition
        {
            get => _selectedBillDiscountCondition;
            set
            {
                SetProperty(ref _selectedBillDiscountCondition, value);
                BuildDiscountExamples(value, SelectedBillDiscountRoundingValue, BillDiscountRoundingExamples);
            }
        }

        public RoundingValue SelectedBillDiscountRoundingValue
        {
            get => _selectedBillDiscountRoundingValue;
            set
            {
                SetProperty(ref _selectedBillDiscountRoundingValue, value);
                BuildDiscountExamples(SelectedBillDiscountCondition, value, BillDiscountRoundingExamples);
            }
        }

        /// <summary>
        /// Clears first, so a null condition, a null rounding value or a condition value of 0 all
        /// leave the list empty. Otherwise it adds exactly three lines, one per sample 0.13, 0.38
        /// and 0.63, in that order.
        /// </summary>
        private void BuildDiscountExamples(RoundingRuleCondition condition, RoundingValue rounding, ObservableCollection<string> target)
        {
            target.Clear();
            if (condition == null || rounding == null)
            {
                return;
            }
            if (condition.value == 0)
            {
                return;
            }
            foreach (double sample in new double[] { 0.13, 0.38, 0.63 })
            {
                target.Add(DescribeRounding(condition.name, sample, condition.value, rounding.value));
            }
        }

        /// <summary>
        /// The rounding itself is done by Utility.Instance.AdjustRoundingNumber with the rule
        /// number and step. The line has the form label, sample, symbol, result, each amount with
        /// two decimals in the invariant culture. For a label L and a result of 0.25, sample 0.13
        /// gives "L 0.13 &gt; 0.25".
        /// </summary>
        private string DescribeRounding(string label, double sample, int rule, double step)
        {
            double rounded = Utility.Instance.AdjustRoundingNumber(sample, rule, step, false);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1:0.00} {2} {3:0.00}", label, sample, GetSymbolRounding(sample, rounded), rounded);
        }

        /// <summary>
        /// Falls back to the entry whose value is 2 when the stored rule has no match. This is the
        /// same default OnResetSettings picks. The result is still null if the list has neither
        /// entry.
        /// </summary>
        private RoundingRuleCondition FindDiscountRoundingCondition(int rule)
        {
            RoundingRuleCondition condition = DiscountRoundingConditionList.FirstOrDefault(x => x.value == rule);
            if (condition == null)
            {
                condition = DiscountRoundingConditionList.FirstOrDefault(x => x.value == 2);
            }
            return condition;
        }

        /// <summary>
        /// Doubles are compared with a 0.0001 tolerance, so a stored step such as 0.2500000001
        /// still matches a 0.25 entry. An unmatched step falls back to the entry for 1, and the
        /// result is null if that is missing too.
        /// </summary>
        private RoundingValue FindRoundingStep(double step)
        {
            RoundingValue rounding = RoundingValues.FirstOrDefault(x => Math.Abs(x.value - step) < 0.0001);
            if (rounding == null)
            {
                rounding = RoundingValues.FirstOrDefault(x => Math.Abs(x.value - 1d) < 0.0001);
            }
            return rounding;
        }

        /// <summary>
        /// A missing orderDiscountRounding or billDiscountRounding is replaced by a new instance
        /// only for reading. It is not attached to ExtraSettingsObj here;
        /// ApplyDiscountRoundingSettings does that on save. Each condition is set before its step,
        /// so BuildDiscountExamples runs twice per list and the second run reflects both values.
        /// </summary>
        private void LoadDiscountRoundingSettings()
        {
            ExtraSettings extraSettingsObj = SolveNorettings.ExtraSettingsObj;
            DiscountRoundingSettings orderDiscountRounding = extraSettingsObj.orderDiscountRounding ?? new DiscountRoundingSettings();
            SelectedOrderDiscountCondition = FindDiscountRoundingCondition(orderDiscountRounding.rule);
            SelectedOrderDiscountRoundingValue = FindRoundingStep(orderDiscountRounding.ruleValue);
            DiscountRoundingSettings billDiscountRounding = extraSettingsObj.billDiscountRounding ?? new DiscountRoundingSettings();
            SelectedBillDiscountCondition = FindDiscountRoundingCondition(billDiscountRounding.rule);
            SelectedBillDiscountRoundingValue = FindRoundingStep(billDiscountRounding.ruleValue);
        }

        /// <summary>
        /// Missing sub-objects are created first so the assignments below always have a target. A
        /// null selector leaves the matching stored field unchanged instead of clearing it.
        /// </summary>
        private void ApplyDiscountRoundingSettings(ExtraSettings extraSettingsObj)
        {
            if (extraSettingsObj.orderDiscountRounding == null)
            {
                extraSettingsObj.orderDiscountRounding = new DiscountRoundingSettings();
            }
            if (extraSettingsObj.billDiscountRounding == null)
            {
                extraSettingsObj.billDiscountRounding = new DiscountRoundingSettings();
            }
            if (SelectedOrderDiscountCondition != null)
            {
                extraSettingsObj.orderDiscountRounding.rule = SelectedOrderDiscountCondition.value;
            }
            if (SelectedOrderDiscountRoundingValue != null)
            {
                extraSettingsObj.orderDiscountRounding.ruleValue = SelectedOrderDiscountRoundingValue.value;
            }
            if (SelectedBillDiscountCondition != null)
            {
                extraSettingsObj.billDiscountRounding.rule = SelectedBillDiscountCondition.value;
            }
            if (SelectedBillDiscountRoundingValue != null)
            {
                extraSettingsObj.billDiscountRounding.ruleValue = SelectedBillDiscountRoundingValue.value;
            }
        }

        /// <summary>
        /// Index 0, FullScreen, is the default that OnResetSettings and the OnDialogOpened fallback
        /// both pick by position. The ?? "" keeps a name non-null when Translate returns null.
        /// </summary>
        private void InitialToppingDisplayLayoutList()
        {
            ToppingDisplayLayoutList = new List<StringData>
            {
                new StringData { name = "ToppingDisplayFullScreen".Translate() ?? "", value = "FullScreen" },
                new StringData { name = "ToppingDisplaySubWindow".Translate() ?? "", value = "Minimized" },
            };
        }

        /// <summary>
        /// Appends the current staff information to every entry. Any exception from the logger is
        /// swallowed, so a logging failure cannot abort OnSaveSettings, which calls this after the
        /// settings are already stored.
        /// </summary>
        private void WriteLogInfomationFile(string content)
        {
            try
            {
                string formatted = content + "  |  Staff: " + Helper.Utility.Instance.StaffInfo + "\n";
                _log.Information(formatted);
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Only existing .wav files can be picked. On OK, the default sound is switched off at once
        /// through its setter, while the full path waits for OnSaveSettings to be copied. Any other
        /// result leaves all three values untouched.
        /// </summary>
        private void OnBrowseSoundFile()
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.CheckFileExists = true;
            openFileDialog.Filter = "WAV files (*.wav)|*.wav";
            openFileDialog.DefaultExt = ".wav";
            System.Windows.Forms.DialogResult result = openFileDialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                isPaymentSuccessSoundDefault = false;
                PaymentSuccessSoundPath = openFileDialog.FileName;
                string fileName = GetFileName(openFileDialog.FileName);
                DisplaySoundPath = fileName;
            }
        }

        /// <summary>
        /// Returns the text after the last backslash, e.g. "C:\Sounds\ding.wav" gives "ding.wav". A
        /// path with no backslash comes back whole, and an empty path returns an empty string.
        /// </summary>
        private string GetFileName(string path)
        {
            string[] arr = path.Split('\\');
            if (arr.Length == 0)
            {
                return "";
            }
            return arr[arr.Length - 1];
        }

        /// <summary>
        /// The template name comes from the command parameter bound in the view. It is compared
        /// with the stored template only when OnSaveSettings runs.
        /// </summary>
        private void OnSelectedShopDisplayTemplate(string type)
        {
            ShopDisplayTemplate = type;
            SendTrackAnlytics($"ShopDisplayTemplate {type}");
        }

        private void OnSelectedOrderTemplate(string type)
        {
            OrderTemplate = type;
            SendTrackAnlytics($"OrderTemplate {type}");
        }

        /// <summary>
        /// The returned list is copied into a new List, but the ShopPanelRatio items inside are the
        /// ones Utility returned.
        /// </summary>
        private void InitialShopPanelRatioData()
        {
            List<ShopPanelRatio> lists = Utility.Instance.GetShopPanelRatioList();
            ShopPanelRatioList = new List<ShopPanelRatio>(lists);
        }

        /// <summary>
        /// The list is copied, but the ColumnSize items are shared with what Utility returned. The
        /// ColumnProductWidth setter writes width and height into the selected item itself.
        /// </summary>
        private void InitialColumnSizeProductData()
        {
            List<ColumnSize> list = Utility.Instance.GetColumnProductTypeList();
            ColumnProductTypeList = new List<ColumnSize>(list);
        }

        /// <summary>
        /// The values must stay integer text: OnSaveSettings and OnDialogOpened both run them
        /// through int.Parse.
        /// </summary>
        private void InitialEnterKeyActionData()
        {
            EnterKeyActionList = new List<StringData>
            {
                new StringData{ name = "EnterKeyPrintClose".Translate() ?? "", value = "1" },
                new StringData{ name = "EnterKeyClose".Translate() ?? "", value = "2" },
            };
        }

        /// <summary>
        /// The values are read with float.Parse on save and on open. OnDialogOpened falls back to
        /// index 1, the "1" entry. OnResetSettings finds that entry by comparing with
        /// 1f.ToString(), which also yields "1".
        /// </summary>
        private void InitialScaleBarcodeInReceipt()
        {
            ScaleBarCodeInReceipt = new List<StringData>
            {
                new StringData{ name = "0.5x", value = "0.5" },
                new StringData{ name = "1x", value = "1" },
                new StringData{ name = "2x", value = "2" },
                new StringData{ name = "3x", value = "3" },
            };
        }

        /// <summary>
        /// Index 0, "Up", is the default that OnResetSettings and the OnDialogOpened fallback pick
        /// by position.
        /// </summary>
        private void InitialSortOrderInCartList()
        {
            SortOrderInCartList = new List<StringData>
            {
                new StringData{ name = "OrderCartTopAlways".Translate() ?? "", value = "Up" },
                new StringData{ name = "OrderCartBottomAlways".Translate() ?? "", value = "Down" },
            };
        }

        private void InitialFontSizeScaleData()
        {
            List<FontScale> fontSizeScales = Utility.Instance.GetFontScaleList();
            FontScaleList = new List<FontScale>(fontSizeScales);
        }

        /// <summary>
        /// Builds sizes 6 to 30 inclusive, 25 entries. OnDialogOpened selects a stored size only
        /// inside this range, and OnResetSettings picks 15.
        /// </summary>
        private void InitialCategoryLabelFontSizeData()
        {
            var list = new List<FontScale>();
            for (int i = 6; i <= 30; i++)
            {
                list.Add(new FontScale { name = i.ToString(), value = i });
            }
            CategoryLabelFontSizeList = list;
        }

        /// <summary>
        /// OnDialogOpened matches the stored family by exact string. A stored family that is not in
        /// this list leaves SelectedFontFamily null, and that null is what a later save writes.
        /// </summary>
        private void InitialFontFamilyData()
        {
            FontFamilyList = new List<string>
            {
                "Noto Sans Thai",
                "Sarabun",
            };
        }

        /// <summary>
        /// The first entry is the translated "NotShow" label, which stands for an empty prefix.
        /// GetQueuePrefixForDisplay maps an empty stored prefix to it, and GetQueuePrefixForSave
        /// maps it back to an empty string.
        /// </summary>
        private void InitialQueuePrefixData()
        {
            QueuePrefixList = new List<string>()
            {
                "NotShow".Translate(),
                "A",
                "B",
                "C",
                "D",
                "E",
                "F",
                "G",
                "H",
                "I",
                "J",
                "K",
                "L",
                "M",
                "N",
                "O",
                "P",
                "Q",
                "R",
                "S",
                "T",
                "U",
                "V",
                "W",
                "X",
                "Y",
                "Z"
            };
        }

        private void InitialContentModeImageData()
        {
            List<ContentModeProductData> list = Utility.Instance.GetContentModeProductImageList();
            ContentModeProductImageList = new List<ContentModeProductData>(list);
        }

        /// <summary>
        /// The ceiling list is copied, while DiscountRoundingConditionList keeps the exact list
        /// Utility returns. FindDiscountRoundingCondition searches that second list.
        /// </summary>
        private void InitialNumberCeilingCondition()
        {
            List<RoundingRuleCondition> lists = Utility.Instance.GetNumberCeilingConditionList();
            NumberCeilingConditionList = new List<RoundingRuleCondition>(lists);
            DiscountRoundingConditionList = Utility.Instance.GetDiscountRoundingConditionList();
        }

        
        private void InitialRoundingValue()
        {
            List<RoundingValue> roundingValues = Utility.Instance.GetRoundingValues();
            RoundingValues = new List<RoundingValue>(roundingValues);
        }

        private void OnToggleShowProductImage()
        {
            isShowProductImage = !isShowProductImage;
        }

        private void OnToggleShowOrderImage()
        {
            isShowOrderImage = !isShowOrderImage;
        }

        private void OnToggleShowProductCode()
        {
            isShowProductCode = !isShowProductCode;
        }

        /// <summary>
        /// Shows the alert only when access is false and always returns the argument unchanged.
        /// ShowAlertDialog is async void, so the caller carries on without waiting for the alert to
        /// be dismissed.
        /// </summary>
        private bool CheckPermission(bool access)
        {
            if (!access)
            {
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), "คุณไม่มีสิทธิ์เข้าถึงข้อมูล");
            }
            return access;
        }

        /// <summary>
        /// Without stock access the setter forces the value back to false, so the toggle shows the
        /// alert and the switch stays off.
        /// </summary>
        private void OnToggleShowProductStock()
        {
            isShowProductStock = !isShowProductStock;
            
        }

        private void OnToggleEnablePaymentSuccessSound()
        {
            isEnablePaymentSuccessSound = !isEnablePaymentSuccessSound;
        }

        private void OnToggleEnableQueueSound()
        {
            isEnableQueueSound = !isEnableQueueSound;
        }

        private void OnToggleEnableIDCard()
        {
            isEnableIDCard = !isEnableIDCard;
        }

        private void OnToggleEnableFingerPrint()
        {
            isEnableFingerPrint = !isEnableFingerPrint;
        }

        private void OnToggleEnableOnlineUnLockScreen()
        {
            isEnableOnlineUnLockScreen = !isEnableOnlineUnLockScreen;
        }

        private void OnToggleAutoClearOrderWhenLockScreen()
        {
            autoClearOrderWhenLockScreen = !autoClearOrderWhenLockScreen;
        }

        /// <summary>
        /// Opens the lock screen settings dialog with empty parameters. The callback ignores the
        /// result, so nothing on this view model changes when that dialog closes.
        /// </summary>
        private void OnOpenLockScreenSettings()
        {
            DialogParameters parameters = new DialogParameters();
            _dialogService.ShowDialogSafe(nameof(LockScreenSettingsDialogView), parameters, r => { });
        }

        private void OnToggleEnablePromotionLayout()
        {
            isShowPromotionLayout = !isShowPromotionLayout;
        }

        private void OnToggleEnableManageGroupOrderLayout()
        {
            isShowManageGroupOrderLayout = !isShowManageGroupOrderLayout;
        }

        private void OnToggleEnableShowOnlySelectedCategory()
        {
            isShowOnlySelectedCategory = !isShowOnlySelectedCategory;
        }

        private void OnToggleShowSubCategoriesSeparately()
        {
            showSubCategoriesSeparately = !showSubCategoriesSeparately;
        }

        private void OnToggleEnableExactProductSearch()
        {
            isEnableExactProductSearch = !isEnableExactProductSearch;
        }

        /// <summary>
        /// Opens a fixed help address through the shell, which hands it to the default browser. A
        /// failure is logged with the static Serilog logger and is not shown to the user.
        /// </summary>
        private void OnOpenHelpSubCategoriesSeparately()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.youtube.com/watch?v=JHlC2UF-LJ8",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error opening help URL for SubCategoriesSeparately");
            }
        }

        private void OnToggleEnableQueueReceipt()
        {
            isEnableQueueReceipt = !isEnableQueueReceipt;
        }

        private void OnToggleEnableQueueOrder()
        {
            isEnableQueueOrder = !isEnableQueueOrder;
        }

        private void OnToggleEnableQueuePauseSale()
        {
            isEnableQueuePauseSale = !isEnableQueuePauseSale;
        }

        private void OnToggleEnableOpenMemberViewAutomatic()
        {
            isOpenMemberViewAutomatic = !isOpenMemberViewAutomatic;
        }

        private void OnToggleSaveStaffInBill()
        {
            isSaveStaffInBill = !isSaveStaffInBill;
        }

        /// <summary>
        /// Every default goes through a setter, so the immediate SolveNorettings writes, analytics
        /// and, outside loading, the live broadcasts all happen now. Disk storage still waits for
        /// OnSaveSettings. CategoryLayoutType is set directly and does not broadcast, because only
        /// OnSelectedCategoryLayoutType calls BroadcastCategoryLayoutSettingsToShopPage.
        /// </summary>
        private void OnResetSettings()
        {
            ShopDisplayTemplate = "GridViewCleanNoImageTemplate";
            OrderTemplate = "MinimalTemplate";
            isShowProductImage = true;
            isShowOrderImage = false;
            isShowProductCode = true;
            // Setting false never reaches CheckPermission, so a reset raises no permission alert.
            isShowProductStock = false;
            isEnableQueueReceipt = false;
            isEnablePaymentSuccessSound = false;
            isEnableIDCard = true;
            isEnableFingerPrint = false;
            isEnableOnlineUnLockScreen = true;
            isShowPromotionLayout = false;
            isShowManageGroupOrderLayout = false;
            isShowOnlySelectedCategory = false;
            CategoryLayoutType = 1;
            isPaymentSuccessSoundDefault = true;
            isEnableQueueOrder = false;
            // Setting this false also clears isUseQueuePauseSale and isOrderUseQueuePauseSale
            // through its setter, even though neither is reset by name.
            isEnableQueuePauseSale = false;
            isOpenMemberViewAutomatic = false;
            isSaveStaffInBill = false;
            SelectedContentModeProductImage = ContentModeProductImageList.Where(item => item.value.Equals("UniformToFill")).FirstOrDefault();
            SelectedCeilingCondition = NumberCeilingConditionList.Where(item => item.value.Equals(0)).FirstOrDefault();
            SelectedCeilingOrderPriceCondition = NumberCeilingConditionList.Where(item => item.value.Equals(0)).FirstOrDefault();
            SelectedRoundingValue = RoundingValues.Where(item => item.value.Equals(1d)).FirstOrDefault();
            SelectedOrderPriceRoundingValue = RoundingValues.Where(item => item.value.Equals(1d)).FirstOrDefault();
            SelectedOrderDiscountCondition = FindDiscountRoundingCondition(2);
            SelectedOrderDiscountRoundingValue = FindRoundingStep(1d);
            SelectedBillDiscountCondition = FindDiscountRoundingCondition(2);
            SelectedBillDiscountRoundingValue = FindRoundingStep(1d);
            SelectedFontScale = FontScaleList.Where(item => item.value == 1.0f).FirstOrDefault();
            SelectedCategoryLabelFontSize = CategoryLabelFontSizeList.Where(item => item.value == 15f).FirstOrDefault();
            SelectedFontFamily = FontFamilyList.Where(item => item.Equals("Noto Sans Thai")).FirstOrDefault();
            SelectedQueueReceiptPrefix = "";
            SelectedQueueOrderPrefix = "";
            SelectedQueuePausePrefix = "";
            DefaultCustomerAmountPerTable = 0;
            // This selection runs SetSizeColumn with the preset size. The explicit width, height
            // and image height a few lines below come after it and replace the preset values.
            SelectedColumnProductType = ColumnProductTypeList.Where(item => item.value == 2).FirstOrDefault();
            // SelectedShopPanelRatio broadcasts, so the reset ratio is written to SQLite and
            // published once the debounce fires, even if the dialog is later cancelled.
            SelectedShopPanelRatio = ShopPanelRatioList.Where(item => item.value == 1).FirstOrDefault();
            ColumnProductWidth = 230;
            ColumnProductHeight = 250;
            ProductImageHeight = 230;
            SelectedEnterKeyAction = EnterKeyActionList.Where(item => item.value == "1").FirstOrDefault();
            SelectedScaleBarCodeInReceipt = ScaleBarCodeInReceipt.Where(item => item.value == 1f.ToString()).FirstOrDefault();
            SelectedSortOrderInCart = SortOrderInCartList[0];
            SelectedToppingDisplayLayout = ToppingDisplayLayoutList[0];
            PaymentSuccessSoundPath = "";
            DisplaySoundPath = "";
            TimeoutCloseSuccessDialog = "5";
            isEnableDashboardAsDefaultPage = false;
            hideZeroPriceOrderInReceipt = false;
            useHighProductImageResolution = false;
            enableShowProductUnitPrice = false;
            SelectedDefaultPaymentTab = "1";
            isEnableAutoSaveReceiptImage = false;
            isEnableReceiptOrderHeader = false;
            isShowStockUnitInReceipt = false;
            isSearchStaffWithNumPadDefault = false;
            isFixedSelectedActualStaffUtilExitSale = false;
            isEnableAutoPrintInPreview = false;
            // The same default JSON literal appears in ResetTechnicalConfiguration and in the
            // OnDialogOpened fallback, so a change to the default must be made in all three
            // places.
            TechnicalPrinterDebounceTimes = "{\"hideReceiptView\":true,\"disableDelays\":false,\"initialDelay\":1.0,\"mediumDelay\":0.5,\"microDelay\":0.3,\"debounce\":1.0,\"optimizedDocument\":true,\"restQos\":3,\"webAPI\":0000,\"restEnableMQTTLog\":false,\"enableLogToPOSPOSX\":false,\"timeoutLoaded\":10.0,\"ramUsageAlertGB\":0.2,\"networkPrinterTimeoutMs\":5000}";
        }

        /// <summary>
        /// Guard against running OnSaveSettings twice at once, such as a double click while the
        /// SQLite update is awaited. It is set before any work and cleared in the finally block,
        /// whether the save succeeds or throws.
        /// </summary>
        public bool _isActionPerformed { get; set; }
        /// <summary>
        /// async void, so callers cannot await it. Errors are caught inside and shown as an alert.
        /// The order is: compute change flags, copy values into SolveNorettings and
        /// ExtraSettingsObj, save app settings, update SQLite, publish the event, then close when
        /// asked.
        /// </summary>
        private async void OnSaveSettings(bool isSaveAndClose = true)
        {
            if (_isActionPerformed)
                return;

            _isActionPerformed = true;

            try
            {
                // These flags must be computed before the copies below. Once ShopDisplayTemplate,
                // OrderTemplate, ColumnProductType, the sizes and isEnableDashboardAsDefaultPage
                // are written, the stored and edited values are equal and every flag would be
                // false.
                bool isShopDisplayTemplateChange = !SolveNorettings.ShopDisplayTemplate.Equals(ShopDisplayTemplate);
                bool isOrderItemDisplayTemplateChange = !SolveNorettings.OrderTemplate.Equals(OrderTemplate);
                bool isColumnProductTypeChange = !SolveNorettings.ColumnProductType.Equals(SelectedColumnProductType.value);
                bool isShowDashBoardAsDefaultPageChange = !SolveNorettings.isEnableDashboardAsDefaultPage.Equals(isEnableDashboardAsDefaultPage);
                bool isColumnProductHeightChange = SolveNorettings.ColumnProductHeight != ColumnProductHeight;
                bool isColumnProductWidthChange = SolveNorettings.ColumnProductWidth != ColumnProductWidth;
                // True when either dimension moved, e.g. a width change from 230 to 200 with an
                // unchanged height of 250.
                bool isColumnProductSizeChange = isColumnProductHeightChange || isColumnProductWidthChange;

                SolveNorettings.isShowProductImage = isShowProductImage;
                SolveNorettings.isShowOrderImage = isShowOrderImage;
                SolveNorettings.isShowProductCode = isShowProductCode;
                SolveNorettings.isEnableQueueReceipt = isEnableQueueReceipt;
                SolveNorettings.isEnablePaymentSuccessSound = isEnablePaymentSuccessSound;
                SolveNorettings.isEnableIDCard = isEnableIDCard;
                SolveNorettings.isEnableFingerPrint = isEnableFingerPrint;
                SolveNorettings.isEnableOnlineUnLockScreen = isEnableOnlineUnLockScreen;
                SolveNorettings.isShowPromotionLayout = isShowPromotionLayout;
                SolveNorettings.isShowManageGroupOrderLayout = isShowManageGroupOrderLayout;
                SolveNorettings.isShowOnlySelectedCategory = isShowOnlySelectedCategory;
                SolveNorettings.isPaymentSuccessSoundDefault= isPaymentSuccessSoundDefault;
                SolveNorettings.isEnableQueueOrder = isEnableQueueOrder;
                SolveNorettings.isEnableQueuePauseSale = isEnableQueuePauseSale;

                SolveNorettings.ContentModeProductImage = SelectedContentModeProductImage.value;
                SolveNorettings.FontSizeScale = SelectedFontScale.value;
                SolveNorettings.FontFamily = SelectedFontFamily;

                // The prefix setters stored the raw selector text, so the translated "NotShow"
                // label is turned back into an empty string here before saving.
                SolveNorettings.QueueReceiptPrefix = GetQueuePrefixForSave(SelectedQueueReceiptPrefix);
                SolveNorettings.QueueOrderPrefix = GetQueuePrefixForSave(SelectedQueueOrderPrefix);
                SolveNorettings.QueuePausePrefix = GetQueuePrefixForSave(SelectedQueuePausePrefix);
                SolveNorettings.DefaultCustomerAmountPerTable = DefaultCustomerAmountPerTable;

                SolveNorettings.ShopPanelRatio = SelectedShopPanelRatio.value;
                SolveNorettings.ColumnProductType = SelectedColumnProductType.value;
                SolveNorettings.ColumnProductWidth = ColumnProductWidth;
                SolveNorettings.ColumnProductHeight = ColumnProductHeight;
                SolveNorettings.ProductImageHeight = ProductImageHeight;

                SolveNorettings.EnterKeyAction = int.Parse(SelectedEnterKeyAction.value);
                SolveNorettings.ScaleBarcodeInReceipt = float.Parse(SelectedScaleBarCodeInReceipt.value);
                SolveNorettings.SortOrderInCart = SelectedSortOrderInCart.value;
                SolveNorettings.ToppingDisplayLayout = SelectedToppingDisplayLayout.value;
                SolveNorettings.PaymentSuccessSoundPath = PaymentSuccessSoundPath;

                SolveNorettings.CategoryLayoutType = CategoryLayoutType;

                SolveNorettings.isEnableDashboardAsDefaultPage = isEnableDashboardAsDefaultPage;
                SolveNorettings.DefaultPaymentChannelTab = SelectedDefaultPaymentTab;

                SolveNorettings.hideZeroPriceOrderInReceipt = hideZeroPriceOrderInReceipt;
                SolveNorettings.useHighProductImageResolution = useHighProductImageResolution;
                SolveNorettings.enableShowProductUnitPrice = enableShowProductUnitPrice;
                SolveNorettings.isEnableAutoSaveReceiptImage = isEnableAutoSaveReceiptImage;
                SolveNorettings.isEnableReceiptOrderHeader = isEnableReceiptOrderHeader;
                SolveNorettings.isShowStockUnitInReceipt = isShowStockUnitInReceipt;
                SolveNorettings.TechnicalPrinterDebounceTimes = TechnicalPrinterDebounceTimes;

                SolveNorettings.isSearchStaffWithNumPadDefault = isSearchStaffWithNumPadDefault;
                SolveNorettings.isFixedSelectedActualStaffUtilExitSale = isFixedSelectedActualStaffUtilExitSale;

                SolveNorettings.isEnableAutoPrintInPreview = isEnableAutoPrintInPreview;

                // The extra settings object is read, changed and assigned back, the same pattern
                // the ExtraSettingsObj setters above use.
                ExtraSettings extraSettingsObj = SolveNorettings.ExtraSettingsObj;
                extraSettingsObj.isAutoFullscreenAtStartup = isAutoFullscreenAtStartup;
                extraSettingsObj.isEnableQueueSound = isEnableQueueSound;
                // A null selection, as after a stored size outside 6 to 30, leaves the stored
                // category label size as it was.
                if (SelectedCategoryLabelFontSize != null)
                {
                    extraSettingsObj.categoryLabelFontSize = (int)SelectedCategoryLabelFontSize.value;
                }

                ApplyDiscountRoundingSettings(extraSettingsObj);

                SolveNorettings.ExtraSettingsObj = extraSettingsObj;

                // A non-empty, parseable TimeoutRequest was already saved by its setter. Only an
                // empty or blank value is handled here, by storing 20. A non-empty unparseable
                // value leaves the previous stored timeout in place.
                if (string.IsNullOrWhiteSpace(TimeoutRequest))
                {
                    Properties.Settings.Default.TimeoutRequest = 20d;
                    Properties.Settings.Default.Save();
                }

                if (SolveNorettings.OrderPriceRoundingRuleValue != SelectedOrderPriceRoundingValue.value)
                {
                    SolveNorettings.OrderPriceRoundingRuleValue = SelectedOrderPriceRoundingValue.value;
                }

                if (SolveNorettings.OrderPriceRoundingRule != SelectedCeilingOrderPriceCondition.value)
                {
                    SolveNorettings.OrderPriceRoundingRule = SelectedCeilingOrderPriceCondition.value;
                }

                if (SolveNorettings.RoundingRuleValue != SelectedRoundingValue.value)
                {
                    SolveNorettings.RoundingRuleValue = SelectedRoundingValue.value;
                }

                // Unlike the three assignments above, a rule change also sends an analytics event
                // named after the selected condition's description. An unchanged rule sends
                // nothing.
                if (SolveNorettings.RoundingRule != SelectedCeilingCondition.value)
                {
                    SolveNorettings.RoundingRule = SelectedCeilingCondition.value;
                    SendTrackAnlytics($"{SelectedCeilingCondition.description}");
                }

                // Examples: "8" is stored as is; "0" or "-3" is first replaced by "5" and then
                // stored; an empty or unparseable value leaves
                // SolveNorettings.TimeoutCloseSuccessDialog unchanged.
                if (!string.IsNullOrWhiteSpace(TimeoutCloseSuccessDialog)
                    && double.TryParse(TimeoutCloseSuccessDialog, out double timeoutValue))
                {
                    if (timeoutValue <= 0d)
                    {
                        TimeoutCloseSuccessDialog = "5";
                    }
                    SolveNorettings.TimeoutCloseSuccessDialog = TimeoutCloseSuccessDialog;
                }

                SolveNorettings.ColumnProductWidth = ColumnProductWidth;
                SolveNorettings.ColumnProductHeight = ColumnProductHeight;
                SolveNorettings.ProductImageHeight = ProductImageHeight;
                // The templates are written only here, after the change flags at the top have been
                // computed from the old values.
                SolveNorettings.ShopDisplayTemplate = ShopDisplayTemplate;
                SolveNorettings.OrderTemplate = OrderTemplate;

                // Column sizes and the font family are also kept in the local application
                // settings, which Properties.Settings.Default.Save below writes out.
                Properties.Settings.Default.ColumnProductWidth = SolveNorettings.ColumnProductWidth;
                Properties.Settings.Default.ColumnProductHeight = SolveNorettings.ColumnProductHeight;
                Properties.Settings.Default.ProductImageHeight = SolveNorettings.ProductImageHeight;
                Properties.Settings.Default.FontFamily = SelectedFontFamily;

                Utility.Instance.SolveNorettings = SolveNorettings;
                Properties.Settings.Default.Save();

                // The whole object goes to SQLite, which is also how setter-only fields reach
                // storage, such as isEnableShopAnimation, isUseQueuePauseSale and the network
                // retry values.
                await SQLiteHelper.Instance.Update(SolveNorettings);

                // Published before the dialog is asked to close, so subscribers see the new
                // settings even when Apply keeps the dialog open.
                _ea.GetEvent<ShopSettingsSentEvent>().Publish();

                DialogParameters parameters = new DialogParameters();
                // One flag tells the caller to rebuild the sales page. It is true when any
                // compared value changed or needToRefreshShopPage is set, and always when the
                // column type value is 4 or 5. Example: changing only the font family with column
                // type 2 gives false.
                parameters.Add("isShopDisplayTemplateChange", isShopDisplayTemplateChange || isOrderItemDisplayTemplateChange || isColumnProductTypeChange || isColumnProductSizeChange || isShowDashBoardAsDefaultPageChange || needToRefreshShopPage || SelectedColumnProductType.value == 4 || SelectedColumnProductType.value == 5);
                parameters.Add("FontFamilyName", SelectedFontFamily);

                WriteLogInfomationFile($"Shop Settings => {Utility.Instance.SerializeObject(SolveNorettings)}");

                // With Apply the parameters are built but never sent, because RequestClose is
                // raised only on Save.
                if (isSaveAndClose)
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                }
            }
            catch (Exception ex)
            {
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
            finally
            {
                _isActionPerformed = false;
            }
        }

        /// <summary>
        /// Keeps only a single-character prefix. Example: "A" stays "A", while the translated
        /// "NotShow" label or any longer text becomes an empty string.
        /// </summary>
        private string GetQueuePrefixForSave(string prefix)
        {
            if (prefix == "NotShow".Translate() || prefix.Length > 1)
            {
                return "";
            }
            return prefix;
        }

        /// <summary>
        /// Null or empty stored prefixes are shown as the translated "NotShow" entry so the
        /// selector has a matching item. Any other prefix is shown unchanged.
        /// </summary>
        private string GetQueuePrefixForDisplay(string prefix)
        {
            if (prefix == null || prefix.Equals(""))
            {
                return "NotShow".Translate();
            }
            return prefix;
        }

        /// <summary>
        /// Closes with ButtonResult.Cancel and no parameters, so the caller receives no
        /// isShopDisplayTemplateChange value.
        /// </summary>
        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        public DelegateCommand ToggleSearchStaffWithNumPadDefaultCommand { get; private set; }

        public DelegateCommand ToggleFixedSelectedActualStaffUtilExitSaleCommand { get; private set; }

        public DelegateCommand ToggleUseHighImageResolutionCommand { get; private set; }

        public DelegateCommand ToggleEnableDashboardAsDefaultPageCommand { get; private set; }

        public DelegateCommand ToggleShowProductImageCommand { get; private set; }

        public DelegateCommand ToggleShowOrderImageCommand { get; private set; }

        public DelegateCommand ToggleShowProductCodeCommand { get; private set; }

        public DelegateCommand ToggleShowProductStockCommand { get; private set; }

        public DelegateCommand ToggleEnablePaymentSuccessSoundCommand { get; private set; }

        public DelegateCommand ToggleEnableQueueSoundCommand { get; private set; }

        public DelegateCommand ToggleEnableIDCardCommand { get; private set; }

        public DelegateCommand ToggleEnableFingerPrintCommand { get; private set; }

        public DelegateCommand ToggleEnableOnlineUnLockScreenCommand { get; private set; }

        public DelegateCommand ToggleAutoClearOrderWhenLockScreenCommand { get; private set; }

        public DelegateCommand OpenLockScreenSettingsCommand { get; private set; }

        public DelegateCommand ToggleEnablePromotionLayoutCommand { get; private set; }

        public DelegateCommand ToggleEnableManageGroupOrderLayoutCommand { get; private set; }

        public DelegateCommand ToggleEnableShowOnlySelectedCategoryCommand { get; private set; }

        public DelegateCommand ToggleShowSubCategoriesSeparatelyCommand { get; private set; }

        public DelegateCommand ToggleEnableExactProductSearchCommand { get; private set; }

        public DelegateCommand OpenHelpSubCategoriesSeparatelyCommand { get; private set; }

        public DelegateCommand ToggleEnableQueueReceiptCommand { get; private set; }

        public DelegateCommand ToggleEnableQueueOrderCommand { get; private set; }

        public DelegateCommand ToggleEnableQueuePauseSaleCommand { get; private set; }

        public DelegateCommand ToggleOpenMemberViewAutomaticCommand { get; private set; }

        public DelegateCommand ToggleSaveStaffInBillCommand { get; private set; }

        public DelegateCommand ToggleHideZeroPriceOrderInReceiptCommand { get; private set; }

        public DelegateCommand ToggleShowProductUnitPriceCommand { get; private set; }

        public DelegateCommand<string> SelectedShopDisplayTemplateCommand { get; private set; }

        public DelegateCommand<string> SelectedOrderTemplateCommand { get; private set; }

        public DelegateCommand BrowseSoundFileCommand { get; private set; }

        public DelegateCommand ResetSettingsCommand { get; private set; }

        public DelegateCommand SaveSettingsCommand { get; private set; }

        public DelegateCommand ApplySettingsCommand { get; private set; }

        public DelegateCommand CancelCommand { get; private set; }

        private DelegateCommand<string> _selectedCategoryLayoutTypeCommand;

        /// <summary>
        /// Created on first read. The parameter is the layout number as text, which
        /// OnSelectedCategoryLayoutType parses.
        /// </summary>
        public DelegateCommand<string> SelectedCategoryLayoutTypeCommand => _selectedCategoryLayoutTypeCommand ?? (_selectedCategoryLayoutTypeCommand = new DelegateCommand<string>(OnSelectedCategoryLayoutType));

        /// <summary>
        /// Broadcasts before updating the description. The broadcast reads
        /// SelectedContentModeProductImage again when its timer fires, so it uses whatever
        /// selection is current at that moment.
        /// </summary>
        public ContentModeProductData SelectedContentModeProductImage
        {
            get { return _selectedContentModeProductImage; }
            set
            {
                SetProperty(ref _selectedContentModeProductImage, value);
                BroadcastImageContentModeSettingsToShopPage();
                SelectedContentModeDescription = value.description;
            }
        }

        public string SelectedContentModeDescription
        {
            get { return _selectedContentModeDescription; }
            set { SetProperty(ref _selectedContentModeDescription, value); }
        }

        /// <summary>
        /// The lambda reads the selection when the debounce fires, not when this method is called,
        /// so after rapid changes the latest selection is what gets written. It updates
        /// SolveNorettings, the ContentModeProductImage field in SQLite, and then publishes the
        /// event.
        /// </summary>
        void BroadcastImageContentModeSettingsToShopPage()
        {
            if (isInitial) return;

            broadcastImageContentDT.Debounce(async () =>
            {
                SolveNorettings.ContentModeProductImage = SelectedContentModeProductImage.value;
                Utility.Instance.SolveNorettings = SolveNorettings;

                await SQLiteHelper.Instance.UpdateField("ContentModeProductImage", SelectedContentModeProductImage.value);

                _ea.GetEvent<ShopSettingImageContentModeSentEvent>().Publish();
            },
            TimeSpan.FromMilliseconds(50));
        }

        /// <summary>
        /// A plain setter. Only OnSelectedCategoryLayoutType adds the broadcast and the refresh
        /// flag, so assignments from OnDialogOpened and OnResetSettings change just the bound
        /// value.
        /// </summary>
        public int CategoryLayoutType
        {
            get => _categoryLayoutType;
            set => SetProperty(ref _categoryLayoutType, value);
        }

        private int _categoryLayoutType;
       
        /// <summary>
        /// The command parameter must be integer text, e.g. "2" gives layout 2. The choice is
        /// broadcast right away and also marks the sales page for rebuilding on save.
        /// </summary>
        void OnSelectedCategoryLayoutType(string parameter)
        {
            CategoryLayoutType = int.Parse(parameter);
            BroadcastCategoryLayoutSettingsToShopPage();
            needToRefreshShopPage = true;
        }

        /// <summary>
        /// Writes the CategoryLayoutType field to SQLite and publishes
        /// ShopSettingCategoryLayoutSentEvent once the 50 ms debounce fires. It returns at once
        /// while isInitial is true.
        /// </summary>
        void BroadcastCategoryLayoutSettingsToShopPage(int columnProductWidth = -1)
        {
            if (isInitial) return;

            broadcastCategoryLayoutDT.Debounce(async () =>
            {
                SolveNorettings.CategoryLayoutType = CategoryLayoutType;

                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateField("CategoryLayoutType", CategoryLayoutType);

                _ea.GetEvent<ShopSettingCategoryLayoutSentEvent>().Publish();
            },
            TimeSpan.FromMilliseconds(50));
        }

        public List<FontScale> FontScaleList
        {
            get => _fontScaleList;
            set => SetProperty(ref _fontScaleList, value);
        }

        /// <summary>
        /// No live broadcast: the font scale reaches SolveNorettings only when OnSaveSettings
        /// copies SelectedFontScale.value.
        /// </summary>
        public FontScale SelectedFontScale
        {
            get => _selectedFontScale;
            set => SetProperty(ref _selectedFontScale, value);
        }

        public List<FontScale> CategoryLabelFontSizeList
        {
            get => _categoryLabelFontSizeList;
            set => SetProperty(ref _categoryLabelFontSizeList, value);
        }

        public FontScale SelectedCategoryLabelFontSize
        {
            get => _selectedCategoryLabelFontSize;
            set => SetProperty(ref _selectedCategoryLabelFontSize, value);
        }

        public List<string> QueuePrefixList
        {
            get => _queuePrefixList;
            set => SetProperty(ref _queuePrefixList, value);
        }

        public List<string> FontFamilyList
        {
            get => _fontFamilyList;
            set => SetProperty(ref _fontFamilyList, value);
        }

        /// <summary>
        /// Writes the FontFamily field to SQLite and publishes ShopSettingFontFamilySentEvent. The
        /// local application settings copy of the font family is written only in OnSaveSettings.
        /// </summary>
        void BroadcastFontFamilySettingsToShopPage()
        {
            if (isInitial) return;

            broadcastFontFamilyDT.Debounce(async () =>
            {
                SolveNorettings.FontFamily = SelectedFontFamily;

                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateField("FontFamily", SelectedFontFamily);

                _ea.GetEvent<ShopSettingFontFamilySentEvent>().Publish();
            },
            TimeSpan.FromMilliseconds(50));
        }

        public int DefaultCustomerAmountPerTable
        {
            get => _defaultCustomerAmountPerTable;
            set
            {
                SetProperty(ref _defaultCustomerAmountPerTable, value);
                SolveNorettings.DefaultCustomerAmountPerTable = value;
            }
        }

        /// <summary>
        /// The raw selector value, including the translated "NotShow" label, goes straight into
        /// SolveNorettings. OnSaveSettings replaces it with the result of GetQueuePrefixForSave.
        /// </summary>
        public string SelectedQueueReceiptPrefix
        {
            get => _selectedQueueReceiptPrefix;
            set
            {
                SetProperty(ref _selectedQueueReceiptPrefix, value);
                SolveNorettings.QueueReceiptPrefix = value;
            }
        }

        public string SelectedQueueOrderPrefix
        {
            get => _selectedQueueOrderPrefix;
            set
            {
                SetProperty(ref _selectedQueueOrderPrefix, value);
                SolveNorettings.QueueOrderPrefix = value;
            }
        }

        public string SelectedQueuePausePrefix
        {
            get => _selectedQueuePausePrefix;
            set
            {
                SetProperty(ref _selectedQueuePausePrefix, value);
                SolveNorettings.QueuePausePrefix = value;
            }
        }

        /// <summary>
        /// Every assignment, including a null from a failed lookup, triggers the font broadcast
        /// unless isInitial is set.
        /// </summary>
        public string SelectedFontFamily
        {
            get => _selectedFontFamily;
            set
            {
                SetProperty(ref _selectedFontFamily, value);
                BroadcastFontFamilySettingsToShopPage();
            }
        }

        public List<ShopPanelRatio> ShopPanelRatioList
        {
            get => _shopPanelRatioList;
            set => SetProperty(ref _shopPanelRatioList, value);
        }

        /// <summary>
        /// Writes the ShopPanelRatio field to SQLite and publishes ShopSettingPanelRatioSentEvent
        /// after the debounce. It reads SelectedShopPanelRatio when the timer fires.
        /// </summary>
        void BroadcastPanelRatioSettingsToShopPage(int columnProductWidth = -1)
        {
            if (isInitial) return;

            broadcastPanelRatioDT.Debounce(async () =>
            {
                SolveNorettings.ShopPanelRatio = SelectedShopPanelRatio.value;

                Utility.Instance.SolveNorettings = SolveNorettings;

                await SQLiteHelper.Instance.UpdateField("ShopPanelRatio", SelectedShopPanelRatio.value);

                _ea.GetEvent<ShopSettingPanelRatioSentEvent>().Publish();
            },
            TimeSpan.FromMilliseconds(50));
        }

        public ShopPanelRatio SelectedShopPanelRatio
        {
            get => _selectedShopPanelRatio;
            set
            {
                SetProperty(ref _selectedShopPanelRatio, value);
                BroadcastPanelRatioSettingsToShopPage();
            }
        }

        public List<ColumnSize> ColumnProductTypeList
        {
            get => _columnProductTypeList;
            set => SetProperty(ref _columnProductTypeList, value);
        }

        /// <summary>
        /// Choosing a column type applies that type's preset width and height through
        /// SetSizeColumn, which also broadcasts the new frame size.
        /// </summary>
        public ColumnSize SelectedColumnProductType
        {
            get => _selectedColumnProductType;
            set
            {
                SetProperty(ref _selectedColumnProductType, value);
                SetSizeColumn(value);
            }
        }

        /// <summary>
        /// A width greater than -1 overrides ColumnProductWidth; the ColumnProductWidth setter
        /// passes its new value this way. The three sizes go to SQLite in one UpdateFields call.
        /// Unlike the other broadcasts, this one also saves them to the local application settings.
        /// </summary>
        void BroadcastResizeFrameSettingsToShopPage(int columnProductWidth = -1)
        {
            if (isInitial) return;

            broadcastResizeFrameDT.Debounce(async () =>
            {
                SolveNorettings.ColumnProductWidth = columnProductWidth > -1 ? columnProductWidth : ColumnProductWidth;
                SolveNorettings.ColumnProductHeight = ColumnProductHeight;
                SolveNorettings.ProductImageHeight = ProductImageHeight;

                Utility.Instance.SolveNorettings = SolveNorettings;

                Dictionary<string, object> obj = new Dictionary<string, object>() { { "ColumnProductWidth", SolveNorettings.ColumnProductWidth }, { "ColumnProductHeight", SolveNorettings.ColumnProductHeight }, { "ProductImageHeight", SolveNorettings.ProductImageHeight } };
                await SQLiteHelper.Instance.UpdateFields(obj);

                Properties.Settings.Default.ColumnProductWidth = SolveNorettings.ColumnProductWidth;
                Properties.Settings.Default.ColumnProductHeight = SolveNorettings.ColumnProductHeight;
                Properties.Settings.Default.ProductImageHeight = SolveNorettings.ProductImageHeight;
                Properties.Settings.Default.Save();

                _ea.GetEvent<ShopSettingResizeFrameSentEvent>().Publish();
            },
            TimeSpan.FromMilliseconds(50));
        }

        /// <summary>
        /// Example: a 230 by 250 preset sets width 230 and height 250. The image height is 230 when
        /// product images are shown and 250 - 62 = 188 when they are not. A null column type
        /// changes nothing and sends no broadcast.
        /// </summary>
        void SetSizeColumn(ColumnSize value)
        {
            if (value != null)
            {
                // For column type 4 this assignment also runs the derived-size branch of the
                // ColumnProductWidth setter. The height and image height set on the next two lines
                // then replace the values that branch derived.
                ColumnProductWidth = value.width;
                ColumnProductHeight = value.height;
                ProductImageHeight = isShowProductImage ? value.width : value.height - 62;

                BroadcastResizeFrameSettingsToShopPage();
            }
        }

        /// <summary>
        /// Only column type 4 derives the other sizes from the width. With images, width 200 gives
        /// height Convert.ToInt32(240.0) = 240 and image height 200. Without images it gives height
        /// 205 and image height 128. The derived size is also written into the selected ColumnSize
        /// item, so that item keeps the edited size.
        /// </summary>
        public int ColumnProductWidth
        {
            get => _columnProductWidth;
            set
            {
                SetProperty(ref _columnProductWidth, value);
                if (SelectedColumnProductType?.value == 4)
                {
                    ColumnProductHeight = isShowProductImage ? Convert.ToInt32(value * 1.2) : value + 5;
                    ProductImageHeight = isShowProductImage ? value : value - 72;
                    SelectedColumnProductType.width = value;
                    SelectedColumnProductType.height = ColumnProductHeight;

                    BroadcastResizeFrameSettingsToShopPage(value);
                }
            }
        }

        /// <summary>
        /// A plain setter. OnDialogOpened assigns it after ColumnProductWidth, so the stored height
        /// replaces any height the type 4 branch derived from the width.
        /// </summary>
        public int ColumnProductHeight
        {
            get => _columnProductHeight;
            set => SetProperty(ref _columnProductHeight, value);
        }

        public int ProductImageHeight
        {
            get => _productImageHeight;
            set => SetProperty(ref _productImageHeight, value);
        }

        public List<StringData> EnterKeyActionList
        {
            get => _enterKeyActionList;
            set => SetProperty(ref _enterKeyActionList, value);
        }

        public StringData SelectedEnterKeyAction
        {
            get => _selectedEnterKeyAction;
            set => SetProperty(ref _selectedEnterKeyAction, value);
        }

        public List<StringData> ScaleBarCodeInReceipt
        {
            get => _scaleBarCodeInReceipt;
            set => SetProperty(ref _scaleBarCodeInReceipt, value);
        }

        public StringData SelectedScaleBarCodeInReceipt
        {
            get => _selectedScaleBarCodeInReceipt;
            set => SetProperty(ref _selectedScaleBarCodeInReceipt, value);
        }

        public List<StringData> SortOrderInCartList
        {
            get => _sortOrderInCartList;
            set => SetProperty(ref _sortOrderInCartList, value);
        }

        public StringData SelectedSortOrderInCart
        {
            get => _selectedSortOrderInCart;
            set => SetProperty(ref _selectedSortOrderInCart, value);
        }

        public List<StringData> ToppingDisplayLayoutList
        {
            get => _toppingDisplayLayoutList;
            set => SetProperty(ref _toppingDisplayLayoutList, value);
        }

        public StringData SelectedToppingDisplayLayout
        {
            get => _selectedToppingDisplayLayout;
            set => SetProperty(ref _selectedToppingDisplayLayout, value);
        }

        public bool isEnablePaymentSuccessSound
        {
            get => _isEnablePaymentSuccessSound;
            set
            {
                SetProperty(ref _isEnablePaymentSuccessSound, value);
                SolveNorettings.isEnablePaymentSuccessSound = value;
                SendTrackAnlytics($"EnablePaymentSuccessSound");
            }
        }

        /// <summary>
        /// Writes through ExtraSettingsObj, like the other extra settings. OnSaveSettings copies
        /// this value again.
        /// </summary>
        public bool isEnableQueueSound
        {
            get => _isEnableQueueSound;
            set
            {
                SetProperty(ref _isEnableQueueSound, value);
                ExtraSettings extraSettingsObj = SolveNorettings.ExtraSettingsObj;
                extraSettingsObj.isEnableQueueSound = value;
                SolveNorettings.ExtraSettingsObj = extraSettingsObj;
            }
        }

        public bool isShowPromotionLayout
        {
            get => _isShowPromotionLayout;
            set
            {
                SetProperty(ref _isShowPromotionLayout, value);
                SolveNorettings.isShowPromotionLayout = value;
                SendTrackAnlytics($"EnableShowPromotionLayout");
            }
        }

        public bool isShowManageGroupOrderLayout
        {
            get => _isShowManageGroupOrderLayout;
            set
            {
                SetProperty(ref _isShowManageGroupOrderLayout, value);
                SolveNorettings.isShowManageGroupOrderLayout = value;
                SendTrackAnlytics($"EnableShowManageGroupOrderLayout");
            }
        }

        /// <summary>
        /// Marks the sales page for rebuilding. The load in OnDialogOpened also runs this, which is
        /// one reason needToRefreshShopPage is cleared at the end of loading.
        /// </summary>
        public bool isShowOnlySelectedCategory
        {
            get => _isShowOnlySelectedCategory;
            set
            {
                SetProperty(ref _isShowOnlySelectedCategory, value);
                SolveNorettings.isShowOnlySelectedCategory = value;
                needToRefreshShopPage = true;
                SendTrackAnlytics($"ShowOnlySelectedCategory");
            }
        }

        /// <summary>
        /// Stored inside ExtraSettingsObj and marks the sales page for rebuilding. OnSaveSettings
        /// does not copy it again; it is persisted through the SolveNorettings object sent to
        /// SQLite.
        /// </summary>
        public bool showSubCategoriesSeparately
        {
            get => _showSubCategoriesSeparately;
            set
            {
                SetProperty(ref _showSubCategoriesSeparately, value);
                ExtraSettings extraSettingsObj = SolveNorettings.ExtraSettingsObj;
                extraSettingsObj.showSubCategoriesSeparately = value;
                SolveNorettings.ExtraSettingsObj = extraSettingsObj;
                needToRefreshShopPage = true;
            }
        }

        public bool isEnableExactProductSearch
        {
            get => _isEnableExactProductSearch;
            set
            {
                SetProperty(ref _isEnableExactProductSearch, value);
                ExtraSettings extraSettingsObj = SolveNorettings.ExtraSettingsObj;
                extraSettingsObj.isEnableExactProductSearch = value;
                SolveNorettings.ExtraSettingsObj = extraSettingsObj;
                needToRefreshShopPage = true;
            }
        }

        public bool isEnableIDCard
        {
            get => _isEnableIDCard;
            set
            {
                SetProperty(ref _isEnableIDCard, value);
                SolveNorettings.isEnableIDCard = value;
            }
        }

        public bool isEnableFingerPrint
        {
            get => _isEnableFingerPrint;
            set
            {
                SetProperty(ref _isEnableFingerPrint, value);
                SolveNorettings.isEnableFingerPrint = value;
            }
        }

        public bool isEnableAutoSaveReceiptImage
        {
            get => _isEnableAutoSaveReceiptImage;
            set
            {
                SetProperty(ref _isEnableAutoSaveReceiptImage, value);
                SolveNorettings.isEnableAutoSaveReceiptImage = value;
            }
        }

        /// <summary>
        /// Clamped to 0 to 10 before it is stored, e.g. 15 becomes 10 and -1 becomes 0.
        /// OnSaveSettings does not copy this value. It reaches storage only through the
        /// SolveNorettings object passed to the SQLite update there.
        /// </summary>
        public int NetworkAutoRetryCount
        {
            get => _networkAutoRetryCount;
            set
            {
                int clamped = value < 0
                    ? 0
                    : (value > 10
                        ? 10
                        : value);
                SetProperty(ref _networkAutoRetryCount, clamped);
                SolveNorettings.NetworkAutoRetryCount = clamped;
            }
        }

        /// <summary>
        /// Clamped to 0 to 10000 ms, e.g. 25000 becomes 10000 and -5 becomes 0. Like the retry
        /// count, it is persisted only through the SolveNorettings object updated in
        /// OnSaveSettings.
        /// </summary>
        public int NetworkRetryDelayMs
        {
            get => _networkRetryDelayMs;
            set
            {
                int clamped = value < 0
                    ? 0
                    : (value > 10000
                        ? 10000
                        : value);
                SetProperty(ref _networkRetryDelayMs, clamped);
                SolveNorettings.NetworkRetryDelayMs = clamped;
            }
        }


        public bool isShowStockUnitInReceipt
        {
            get => _isShowStockUnitInReceipt;
            set
            {
                SetProperty(ref _isShowStockUnitInReceipt, value);
                SolveNorettings.isShowStockUnitInReceipt = value;
            }
        }

        /// <summary>
        /// OnSaveSettings does not copy this flag. This setter's write is its only way into
        /// SolveNorettings.
        /// </summary>
        public bool isEnableShopAnimation
        {
            get => _isEnableShopAnimation;
            set
            {
                SetProperty(ref _isEnableShopAnimation, value);
                SolveNorettings.isEnableShopAnimation = value;
            }
        }

        /// <summary>
        /// Unlike most flags, the setter does not touch SolveNorettings. OnSaveSettings copies it
        /// into ExtraSettingsObj, so a cancelled change is not kept.
        /// </summary>
        public bool isAutoFullscreenAtStartup
        {
            get => _isAutoFullscreenAtStartup;
            set
            {
                SetProperty(ref _isAutoFullscreenAtStartup, value);
            }
        }

        /// <summary>
        /// OnSaveSettings does not copy this flag. The write here is its only way into
        /// SolveNorettings.
        /// </summary>
        public bool isShowFullProductNameInOrderCart
        {
            get => _isShowFullProductNameInOrderCart;
            set
            {
                SetProperty(ref _isShowFullProductNameInOrderCart, value);
                SolveNorettings.isShowFullProductNameInOrderCart = value;
            }
        }

        public bool isEnableAutoPrintInPreview
        {
            get => _isEnableAutoPrintInPreview;
            set
            {
                SetProperty(ref _isEnableAutoPrintInPreview, value);
                SolveNorettings.isEnableAutoPrintInPreview = value;
            }
        }

        /// <summary>
        /// Like isShowFullProductNameInOrderCart, isAlwaysUseGeneratedPauseSaleName and
        /// autoClearOrderWhenLockScreen, this flag is not copied by OnSaveSettings. It reaches
        /// storage only through this setter's write.
        /// </summary>
        public bool isQuickToolbarExpanded
        {
            get => _isQuickToolbarExpanded;
            set
            {
                SetProperty(ref _isQuickToolbarExpanded, value);
                SolveNorettings.isQuickToolbarExpanded = value;
            }
        }

        public bool isAlwaysUseGeneratedPauseSaleName
        {
            get => _isAlwaysUseGeneratedPauseSaleName;
            set
            {
                SetProperty(ref _isAlwaysUseGeneratedPauseSaleName, value);
                SolveNorettings.isAlwaysUseGeneratedPauseSaleName = value;
            }
        }
        public bool isEnableReceiptOrderHeader
        {
            get => _isEnableReceiptOrderHeader;
            set
            {
                SetProperty(ref _isEnableReceiptOrderHeader, value);
                SolveNorettings.isEnableReceiptOrderHeader = value;

            }
        }
        public bool isEnableOnlineUnLockScreen
        {
            get => _isEnableOnlineUnLockScreen;
            set
            {
                SetProperty(ref _isEnableOnlineUnLockScreen, value);
                SolveNorettings.isEnableOnlineUnLockScreen = value;

            }
        }

        public bool autoClearOrderWhenLockScreen
        {
            get => _autoClearOrderWhenLockScreen;
            set
            {
                SetProperty(ref _autoClearOrderWhenLockScreen, value);
                ExtraSettings extraSettingsObj = SolveNorettings.ExtraSettingsObj;
                extraSettingsObj.autoClearOrderWhenLockScreen = value;
                SolveNorettings.ExtraSettingsObj = extraSettingsObj;
            }
        }
       
        /// <summary>
        /// Written through at once, while the sound path itself waits for OnSaveSettings.
        /// OnBrowseSoundFile sets this to false before storing a chosen path.
        /// </summary>
        public bool isPaymentSuccessSoundDefault
        {
            get => _isPaymentSuccessSoundDefault;
            set
            {
                SetProperty(ref _isPaymentSuccessSoundDefault, value);
                SolveNorettings.isPaymentSuccessSoundDefault = value;
                SendTrackAnlytics($"UsePaymentSuccessSoundDefault");
            }
        }

        /// <summary>
        /// No immediate write: OnSaveSettings copies this path into SolveNorettings.
        /// DisplaySoundPath holds only the file name part for display.
        /// </summary>
        public string PaymentSuccessSoundPath
        {
            get => _paymentSuccessSoundPath;
            set
            {
                SetProperty(ref _paymentSuccessSoundPath, value);
            }
        }

        public string DisplaySoundPath
        {
            get => _displaySoundPath;
            set => SetProperty(ref _displaySoundPath, value);
        }

        /// <summary>
        /// The setters below assign members of this property's value in place, which only compiles
        /// for a reference type. So after OnDialogOpened it is the same object as
        /// Utility.Instance.SolveNorettings. Every setter that writes into it changes the shared
        /// settings at once, and closing with Cancel does not undo those writes.
        /// </summary>
        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }

        public Model.Shop ShopSetting
        {
            get => _shopSetting;
            set => SetProperty(ref _shopSetting, value);
        }

        /// <summary>
        /// A parseable value is saved to the local application settings on every assignment,
        /// including the one OnDialogOpened makes with the loaded value. Example: "30" stores 30.0.
        /// "abc" or a blank stores nothing here; OnSaveSettings handles the blank case.
        /// </summary>
        public string TimeoutRequest
        {
            get => _timeoutRequest;
            set
            {
                SetProperty(ref _timeoutRequest, value);
                if(string.IsNullOrWhiteSpace(value)==false && double.TryParse(value, out double timeoutValue))
                {
                    Properties.Settings.Default.TimeoutRequest = timeoutValue;
                    Properties.Settings.Default.Save();
                }
            }
        }
        public string TechnicalPrinterDebounceTimes
        {
            get => _technicalPrinterDebounceTimes;
            set
            {
                SetProperty(ref _technicalPrinterDebounceTimes, value);
            }
        }
        /// <summary>
        /// Starts read-only through its field initialiser.
        /// OnTechnicalPrinterSettingEanbleCountClick is the only code here that makes it editable.
        /// </summary>
        public bool IsTechnicalPrinterConfigTextBoxReadOnly
        {
            get => _isPrinterDebounceTextBoxReadOnly;
            set
            {
                SetProperty(ref _isPrinterDebounceTextBoxReadOnly, value);
            }
        }
        public DelegateCommand TechnicalPrinterConfigClickCommand => _TechnicalPrinterConfigClickCommand ?? (_TechnicalPrinterConfigClickCommand = new DelegateCommand(OnTechnicalPrinterSettingEanbleCountClick));
        /// <summary>
        /// The tenth click and any later click make the text box editable if it is still read-only.
        /// The counter keeps growing after that.
        /// </summary>
        private void OnTechnicalPrinterSettingEanbleCountClick()
        {
            _technicalPrinterConfigClickCount++;
            if (_technicalPrinterConfigClickCount >= 10 && IsTechnicalPrinterConfigTextBoxReadOnly)
            {
                IsTechnicalPrinterConfigTextBoxReadOnly = false;
            }
        }
        /// <summary>
        /// The clipboard receives the current text of TechnicalPrinterDebounceTimes. The alert
        /// shows Utility's configuration object as indented JSON, passed in the title slot, with
        /// the confirmation text as the content.
        /// </summary>
        public void CopyTechnicalConfigurationToClipboard() {
            Clipboard.SetText(TechnicalPrinterDebounceTimes);
            var configObject = Utility.Instance.GetPrinterTechnicalConfiguration();
            string jsonString = JsonConvert.SerializeObject(configObject, Formatting.Indented);
            ShowAlertDialog(jsonString, "Already copy into clipboard");
        }
        /// <summary>
        /// Restores the default text and shows it after a round trip through
        /// PrinterTechnicalConfiguration, which produces indented JSON. The new text reaches
        /// SolveNorettings only when OnSaveSettings runs.
        /// </summary>
        public void ResetTechnicalConfiguration()
        {
            _technicalPrinterConfigClickCount = 0;
            TechnicalPrinterDebounceTimes = "{\"hideReceiptView\":true,\"disableDelays\":false,\"initialDelay\":1.0,\"mediumDelay\":0.5,\"microDelay\":0.3,\"debounce\":1.0,\"optimizedDocument\":true,\"restQos\":3,\"webAPI\":0000,\"restEnableMQTTLog\":false,\"enableLogToPOSPOSX\":false,\"timeoutLoaded\":10.0,\"ramUsageAlertGB\":0.2,\"networkPrinterTimeoutMs\":5000}";
            PrinterTechnicalConfiguration configObject = JsonConvert.DeserializeObject<PrinterTechnicalConfiguration>(TechnicalPrinterDebounceTimes);
            string jsonString = JsonConvert.SerializeObject(configObject, Formatting.Indented);
            ShowAlertDialog(jsonString, "Resetted will be after saving");
        }

        /// <summary>
        /// Validated and copied in OnSaveSettings: non-positive numbers become "5", and unparseable
        /// text is not stored.
        /// </summary>
        public string TimeoutCloseSuccessDialog
        {
            get => _timeoutCloseSuccessDialog;
            set => SetProperty(ref _timeoutCloseSuccessDialog, value);
        }

        /// <summary>
        /// These commands are created on first read, unlike the ones built in the constructor. The
        /// backing fields are declared just below.
        /// </summary>
        public DelegateCommand ToggleShowReceiptOrderHeaderCommand => _toggleShowReceiptOrderHeaderCommand ?? (_toggleShowReceiptOrderHeaderCommand = new DelegateCommand(OnToggleShowReceiptOrderHeader));
        public DelegateCommand ToggleEnableAutoSaveReceiptImageCommand => _toggleEnableAutoSaveReceiptImageCommand ?? (_toggleEnableAutoSaveReceiptImageCommand = new DelegateCommand(OnToggleEnableAutoSaveReceiptImage));
        public DelegateCommand ToggleShowStockUnitInReceiptCommand => _toggleShowStockUnitInReceiptCommand ?? (_toggleShowStockUnitInReceiptCommand = new DelegateCommand(OnToggleShowStockUnitInReceipt));
        public DelegateCommand ToggleEnableShopAnimationCommand => _toggleEnableShopAnimationCommand ?? (_toggleEnableShopAnimationCommand = new DelegateCommand(OnToggleEnableShopAnimation));
        public DelegateCommand ToggleAutoFullscreenAtStartupCommand => _toggleAutoFullscreenAtStartupCommand ?? (_toggleAutoFullscreenAtStartupCommand = new DelegateCommand(OnToggleAutoFullscreenAtStartup));
        public DelegateCommand ToggleAlwaysUseGeneratedPauseSaleNameCommand => _toggleAlwaysUseGeneratedPauseSaleNameCommand ?? (_toggleAlwaysUseGeneratedPauseSaleNameCommand = new DelegateCommand(OnToggleAlwaysUseGeneratedPauseSaleName));
        public DelegateCommand ToggleWrapProductNameInOrderCartCommand => _toggleWrapProductNameInOrderCartCommand ?? (_toggleWrapProductNameInOrderCartCommand = new DelegateCommand(OnToggleWrapProductNameInOrderCart));
        public DelegateCommand ToggleEnableAutoPrintInPreviewCommand => _toggleEnableAutoPrintInPreviewCommand ?? (_toggleEnableAutoPrintInPreviewCommand = new DelegateCommand(OnToggleEnableAutoPrintInPreview));
        public DelegateCommand ToggleQuickToolbarExpandedCommand => _toggleQuickToolbarExpandedCommand ?? (_toggleQuickToolbarExpandedCommand = new DelegateCommand(OnToggleQuickToolbarExpanded));
        private DelegateCommand _toggleShowReceiptOrderHeaderCommand;
        private DelegateCommand _toggleEnableAutoSaveReceiptImageCommand;
        private DelegateCommand _toggleShowStockUnitInReceiptCommand;
        private DelegateCommand _toggleEnableShopAnimationCommand;
        private DelegateCommand _toggleAutoFullscreenAtStartupCommand;
        private DelegateCommand _toggleAlwaysUseGeneratedPauseSaleNameCommand;
        private DelegateCommand _toggleWrapProductNameInOrderCartCommand;
        private DelegateCommand _toggleEnableAutoPrintInPreviewCommand;
        private DelegateCommand _toggleQuickToolbarExpandedCommand;
        void OnToggleShowReceiptOrderHeader()
        {
            isEnableReceiptOrderHeader = !isEnableReceiptOrderHeader;
        }
        void OnToggleEnableAutoSaveReceiptImage()
        {
            isEnableAutoSaveReceiptImage = !isEnableAutoSaveReceiptImage;
        }
        void OnToggleShowStockUnitInReceipt()
        {
            isShowStockUnitInReceipt = !isShowStockUnitInReceipt;
        }

        void OnToggleEnableShopAnimation()
        {
            isEnableShopAnimation = !isEnableShopAnimation;
        }

        void OnToggleAutoFullscreenAtStartup()
        {
            isAutoFullscreenAtStartup = !isAutoFullscreenAtStartup;
        }

        void OnToggleWrapProductNameInOrderCart()
        {
            isShowFullProductNameInOrderCart = !isShowFullProductNameInOrderCart;
        }

        void OnToggleEnableAutoPrintInPreview()
        {
            isEnableAutoPrintInPreview = !isEnableAutoPrintInPreview;
        }
        void OnToggleQuickToolbarExpanded()
        {
            isQuickToolbarExpanded = !isQuickToolbarExpanded;
        }

        private void OnToggleAlwaysUseGeneratedPauseSaleName()
        {
            isAlwaysUseGeneratedPauseSaleName = !isAlwaysUseGeneratedPauseSaleName;
        }

        /// <summary>
        /// Sent once, at the end of a load in OnDialogOpened that completes without an exception.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("ShopSettingView", new Dictionary<string, string> { { "EventAction", "Navigate" } });
        }
        /// <summary>
        /// Sends an App Center Analytics event named ShopSettingView, with the action as its only
        /// property. Setters call it without checking SetProperty's result, so an event is sent
        /// even when the value did not change.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("ShopSettingView", new Dictionary<string, string> { { "EventAction", eventAction } });

        }
        #region "IDialogAware"
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Always allows closing, so the dialog never blocks a close request.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Restores inactivity handling that the constructor turned off. The live writes into
        /// SolveNorettings made while the dialog was open are not rolled back here.
        /// </summary>
        public void OnDialogClosed()
        {
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = false;
        }

        /// <summary>
        /// Checks only that the trimmed text starts and ends with matching braces or brackets.
        /// Example: "{abc}" passes even though it is not valid JSON, while null, "" and "abc" fail.
        /// </summary>
        private bool isJSONString(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            text = text.Trim();
            return (text.StartsWith("{") && text.EndsWith("}")) || (text.StartsWith("[") && text.EndsWith("]"));
        }

        /// <summary>
        /// async void, so the dialog service does not wait for it. A failure anywhere in loading is
        /// shown as an alert after a 300 ms delay. Values assigned before the failure stay in
        /// place.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {

            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            try
            {
                
                Title = "DialogTitleShopSetting".Translate() + " v" + Utility.Instance.Version;
                // While isInitial is true, every Broadcast method returns at once. Loading stored
                // values into the selectors therefore neither writes them back to SQLite nor
                // publishes live preview events. Setters that write into SolveNorettings and send
                // analytics still run during the load.
                isInitial = true;
                // Must come before any setter that writes into SolveNorettings. From here on those
                // setters write into this same object that Utility.Instance.SolveNorettings holds.
                SolveNorettings = Helper.Utility.Instance.SolveNorettings;
                Permission = PermissionHelper.Instance.permission;
                ShopSetting = _realmManager.GetShopSetting();
                ShopDisplayTemplate = SolveNorettings.ShopDisplayTemplate;
                OrderTemplate = SolveNorettings.OrderTemplate;

                isShowProductImage = SolveNorettings.isShowProductImage;
                isShowOrderImage = SolveNorettings.isShowOrderImage;
                isShowProductCode = SolveNorettings.isShowProductCode;
                isShowProductStock = SolveNorettings.isShowProductStock;
                isEnableQueueReceipt = SolveNorettings.isEnableQueueReceipt;
                // The order of these three matters because the object is shared. If the stored
                // isUseQueuePauseSale is true, its setter turns isEnableQueuePauseSale on and
                // writes true into SolveNorettings first. The assignment two lines down then reads
                // true, so a stored true for a dependent flag turns the parent setting on during
                // load.
                isUseQueuePauseSale = SolveNorettings.isUseQueuePauseSale;
                isOrderUseQueuePauseSale = SolveNorettings.isOrderUseQueuePauseSale;
                isEnableQueueOrder = SolveNorettings.isEnableQueueOrder;
                isEnableQueuePauseSale = SolveNorettings.isEnableQueuePauseSale;
                isOpenMemberViewAutomatic = SolveNorettings.isOpenMemberViewAutomatic;
                isSaveStaffInBill = SolveNorettings.isSaveStaffInBill;
                SelectedContentModeProductImage = ContentModeProductImageList.Where(item => item.value.Equals(SolveNorettings.ContentModeProductImage)).FirstOrDefault();
                // Each condition is loaded before its rounding value, so the preview strings are
                // built once the value arrives. An unmatched rounding value falls back to
                // RoundingValues[0].
                SelectedCeilingCondition = NumberCeilingConditionList.Where(item => item.value.Equals(SolveNorettings.RoundingRule)).FirstOrDefault();
                SelectedCeilingOrderPriceCondition = NumberCeilingConditionList.Where(item => item.value.Equals(SolveNorettings.OrderPriceRoundingRule)).FirstOrDefault();
                SelectedRoundingValue = RoundingValues.Where(item => item.value.Equals(SolveNorettings.RoundingRuleValue)).FirstOrDefault();
                if (SelectedRoundingValue == null)
                {
                    SelectedRoundingValue = RoundingValues[0];
                }
                SelectedOrderPriceRoundingValue = RoundingValues.Where(item => item.value.Equals(SolveNorettings.OrderPriceRoundingRuleValue)).FirstOrDefault();
                if (SelectedOrderPriceRoundingValue == null)
                {
                    SelectedOrderPriceRoundingValue = RoundingValues[0];
                }
                // Float equality picks the stored scale. A stored 0 also selects the 0.7 entry.
                // Any other value with no match leaves the selection null.
                SelectedFontScale = FontScaleList.Where(item => item.value == SolveNorettings.FontSizeScale || (item.value == 0.7f && SolveNorettings.FontSizeScale == 0f)).FirstOrDefault();

                // A stored size outside 6 to 30 leaves SelectedCategoryLabelFontSize unset.
                // OnSaveSettings then skips writing the category label size.
                int savedCatFontSize = SolveNorettings.ExtraSettingsObj.categoryLabelFontSize;
                if (savedCatFontSize >= 6 && savedCatFontSize <= 30)
                {
                    SelectedCategoryLabelFontSize = CategoryLabelFontSizeList.Where(item => item.value == savedCatFontSize).FirstOrDefault();
                }

                SelectedFontFamily = FontFamilyList.Where(item => item.Equals(SolveNorettings.FontFamily)).FirstOrDefault();
                SelectedQueueReceiptPrefix = GetQueuePrefixForDisplay(SolveNorettings.QueueReceiptPrefix);
                SelectedQueueOrderPrefix = GetQueuePrefixForDisplay(SolveNorettings.QueueOrderPrefix);
                SelectedQueuePausePrefix = GetQueuePrefixForDisplay(SolveNorettings.QueuePausePrefix);
                DefaultCustomerAmountPerTable = SolveNorettings.DefaultCustomerAmountPerTable;
                SelectedShopPanelRatio = ShopPanelRatioList.Where(item => item.value == SolveNorettings.ShopPanelRatio).FirstOrDefault();
                // The column type runs SetSizeColumn, but the broadcast it starts returns at once
                // because isInitial is true. The stored width and height below then replace the
                // preset values.
                SelectedColumnProductType = ColumnProductTypeList.Where(item => item.value == SolveNorettings.ColumnProductType).FirstOrDefault();
                ColumnProductWidth = SolveNorettings.ColumnProductWidth;
                ColumnProductHeight = SolveNorettings.ColumnProductHeight;
                SelectedEnterKeyAction = EnterKeyActionList.Where(item => int.Parse(item.value) == SolveNorettings.EnterKeyAction).FirstOrDefault();
                SelectedScaleBarCodeInReceipt = ScaleBarCodeInReceipt.Where(item => float.Parse(item.value) == SolveNorettings.ScaleBarcodeInReceipt).FirstOrDefault();
                if (SelectedScaleBarCodeInReceipt == null)
                {
                    // Falls back to the second entry, the "1" scale, when the stored scale matches
                    // no entry.
                    SelectedScaleBarCodeInReceipt = ScaleBarCodeInReceipt[1];
                }

                SelectedSortOrderInCart = SortOrderInCartList.Where(item => item.value.Equals(SolveNorettings.SortOrderInCart)).FirstOrDefault();
                if (SelectedSortOrderInCart == null)
                {
                    SelectedSortOrderInCart = SortOrderInCartList[0];
                }

                SelectedToppingDisplayLayout = ToppingDisplayLayoutList.Where(item => item.value.Equals(SolveNorettings.ToppingDisplayLayout)).FirstOrDefault();
                if (SelectedToppingDisplayLayout == null)
                {
                    SelectedToppingDisplayLayout = ToppingDisplayLayoutList[0];
                }

                isEnablePaymentSuccessSound = SolveNorettings.isEnablePaymentSuccessSound;
                isEnableQueueSound = SolveNorettings.ExtraSettingsObj.isEnableQueueSound;
                isEnableIDCard = SolveNorettings.isEnableIDCard;
                isEnableFingerPrint = SolveNorettings.isEnableFingerPrint;
                isEnableOnlineUnLockScreen = SolveNorettings.isEnableOnlineUnLockScreen;
                autoClearOrderWhenLockScreen = SolveNorettings.ExtraSettingsObj.autoClearOrderWhenLockScreen;
                isShowPromotionLayout = SolveNorettings.isShowPromotionLayout;
                isShowManageGroupOrderLayout = SolveNorettings.isShowManageGroupOrderLayout;
                isShowOnlySelectedCategory = SolveNorettings.isShowOnlySelectedCategory;
                showSubCategoriesSeparately = SolveNorettings.ExtraSettingsObj.showSubCategoriesSeparately;
                isEnableExactProductSearch = SolveNorettings.ExtraSettingsObj.isEnableExactProductSearch;
                LoadDiscountRoundingSettings();
                CategoryLayoutType = SolveNorettings.CategoryLayoutType;
                isPaymentSuccessSoundDefault = SolveNorettings.isPaymentSuccessSoundDefault;
                PaymentSuccessSoundPath = SolveNorettings.PaymentSuccessSoundPath;
                DisplaySoundPath = GetFileName(PaymentSuccessSoundPath);
                // Reads the timeout from the local application settings rather than
                // SolveNorettings. The TimeoutRequest setter saves it straight back.
                TimeoutRequest = Properties.Settings.Default.TimeoutRequest.ToString();
                TimeoutCloseSuccessDialog = SolveNorettings.TimeoutCloseSuccessDialog;
                isEnableDashboardAsDefaultPage = SolveNorettings.isEnableDashboardAsDefaultPage;
                SelectedDefaultPaymentTab = SolveNorettings.DefaultPaymentChannelTab;
                hideZeroPriceOrderInReceipt = SolveNorettings.hideZeroPriceOrderInReceipt;
                useHighProductImageResolution = SolveNorettings.useHighProductImageResolution;
                enableShowProductUnitPrice = SolveNorettings.enableShowProductUnitPrice;
                isEnableAutoSaveReceiptImage = SolveNorettings.isEnableAutoSaveReceiptImage;
                NetworkAutoRetryCount = SolveNorettings.NetworkAutoRetryCount;
                NetworkRetryDelayMs = SolveNorettings.NetworkRetryDelayMs;
                isEnableReceiptOrderHeader = SolveNorettings.isEnableReceiptOrderHeader;
                isShowStockUnitInReceipt = SolveNorettings.isShowStockUnitInReceipt;
                isSearchStaffWithNumPadDefault = SolveNorettings.isSearchStaffWithNumPadDefault;
                isFixedSelectedActualStaffUtilExitSale = SolveNorettings.isFixedSelectedActualStaffUtilExitSale;
                isEnableShopAnimation = SolveNorettings.isEnableShopAnimation;
                isAutoFullscreenAtStartup = SolveNorettings.ExtraSettingsObj.isAutoFullscreenAtStartup;
                isAlwaysUseGeneratedPauseSaleName = SolveNorettings.isAlwaysUseGeneratedPauseSaleName;
                isShowFullProductNameInOrderCart = SolveNorettings.isShowFullProductNameInOrderCart;
                isEnableAutoPrintInPreview = SolveNorettings.isEnableAutoPrintInPreview; 
                isQuickToolbarExpanded = SolveNorettings.isQuickToolbarExpanded;
                // A stored value that does not look like JSON is replaced by the default literal,
                // which is written back to SolveNorettings only if the dialog is saved.
                if (isJSONString(SolveNorettings.TechnicalPrinterDebounceTimes))
                {
                    TechnicalPrinterDebounceTimes = SolveNorettings.TechnicalPrinterDebounceTimes;
                }
                else { TechnicalPrinterDebounceTimes = "{\"hideReceiptView\":true,\"disableDelays\":false,\"initialDelay\":1.0,\"mediumDelay\":0.5,\"microDelay\":0.3,\"debounce\":1.0,\"optimizedDocument\":true,\"restQos\":3,\"webAPI\":0000,\"restEnableMQTTLog\":false,\"enableLogToPOSPOSX\":false,\"timeoutLoaded\":10.0,\"ramUsageAlertGB\":0.2,\"networkPrinterTimeoutMs\":5000}"; }
                isInitial = false;
                // Loading ran setters that raise this flag, so it is cleared only now. Afterwards
                // it reflects changes the user makes.
                needToRefreshShopPage = false;
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                await Task.Delay(300);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        /// <summary>
        /// async void and swallows every exception, so callers continue immediately. A failure to
        /// show the alert is never reported.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, identifier: SHOP_SETTINGS_DIALOG_HOST);
            }
            catch (Exception) { }
        }
        #endregion
    }
}
