/*
 * Hosts a small HTTP endpoint inside the shop tabs view model and holds the view model's wide set
 * of backing fields, timers, commands and constants. StartWebAPI creates an HttpListener bound to
 * every host name on one port and starts it. It then launches HandleHttpRequests on a thread-pool
 * task with a fresh cancellation token. That loop waits for one request at a time and awaits
 * ProcessRequest on it before accepting the next. isWebAPIStarted reads the same shared
 * _httpListener field to report whether the endpoint is up.
 */
using LibVLCSharp.Shared;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Caching.InMemory;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Media;
using System.Net;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZXing;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Null until StartWebAPI first runs. It is assigned before Start is called, so after a
        /// failed start it is non-null but not listening. The request loop reads this field on
        /// every pass rather than a captured copy.
        /// </summary>
        private HttpListener _httpListener;
        /// <summary>
        /// Created fresh on each successful StartWebAPI. Only its token reaches the request loop,
        /// which checks it before waiting and again after a failed wait.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private string _initialpage;
        private string _menuPath;
        private bool _isShopMode;
        private bool _isLoading;
        private int _barcodeHeight;
        private int _qRcodeheight;
        private int _propmtPayQRCodeHeight;
        private bool _isLoadingWebview;
        private bool _isOnline;
        private bool _isFetchDataFromServer;
        private bool _haveNewVersion;
        private BitmapImage _footerQRCodeImage;
        private BitmapImage _etaxQRCodeImage;
        private BitmapImage _transactionBarCodeImage;
        private TicketMessage _messageTicket;
        private double _stockOrderMax;
        private string _titleMenuWebView;
        private bool _isAlreadyOpenDialog;
        private PermissionData _permission;
        private Popup _staffDetailPopup;
        private Popup _weightReceiptPopup;
        private Popup _numpadMultipayPopup;
        private Popup _dropdownMenuPopup;
        private Popup _branchDetailPopup;
        private Popup _notificationDetailPopup;
        private ShopTabsView _shopView;
        private WebviewView _webviewView;
        private bool _isShowProductImage;
        private bool _isShowOrderImage;
        private bool _isShowProductCode;
        private bool _isShowOrderFullTemplate;
        private bool _isShowProductStock;
        private Staff _staffData;
        private Staff _selectedActualStaff;
        private CashRegister _selectedCashRegister;
        private List<Staff> _staffList;
        private Shop _shopSetting;
        private ShopCurrency _shopCurrency;
        private bool _isTaxExclusive;
        private double _shippingCost;
        private ShoppingCart _shoppingCartSelected;
        private bool _isCustomReOrder;
        private bool _isClockIn;
        private int _roundClockIn;
        private bool _isViewStaffProfile;
        private bool _isWarningExpiredDate;
        private bool _isShowExpiredBadge;
        private bool _isOverDataSize;
        private string _messageExpiredDate;
        private bool _isPromotionExpireSoon;
        private bool _isForceClosePromotionExpireSoon;
        private string _lastTopic;
        private InfoResponseMQTTList<PauseSaleMQTT> _lastDataForMQTT;
        private PauseSale _lastDataForPrint;
        private List<Product> _lastDataForOrderList;
        private bool _isReceiptCopied;
        private int _printCounter;
        private DateTime _lastUpdate;
        private List<FontScale> _fontScaleData;
        private bool _appendRequested;
        private bool _isAppendLoad;
        private Dictionary<string, int> _baseProductCodeIndex;
        private List<Product> _baseProductCodeIndexSource;
        private int _baseProductCodeIndexCount;
        private List<Category> _allCategoryList;
        private MerchantFeeData _selectedMerchantFeeData;
        private CancellationTokenSource additionalProductToken;
        private string _kioskOrderReceivingNote;
        public bool _hiddenReceiptContentListView;
        private bool _isEnableQueueSystem;
        private bool _isEnableScheduledQueueReset;
        private bool _isShowQRCodePromtPay;
        private string _foodDeliveryNumber;
        private bool _isShowToggleOfflineMode;
        private bool _isOfflineMode;
        private DelegateCommand _toggleOfflineModeCommand;
        private DelegateCommand _setOnlineModeCommand;
        private DelegateCommand _setOfflineModeCommand;
        private DelegateCommand _openConnectionModeHelpCommand;
        private const int HYBRID_FAIL_THRESHOLD = 2;
        private bool _isHybridDegraded;
        private readonly IEventAggregator _ea;
        private readonly IRegionManager _regionManager;
        private readonly IMemoryCache memoryCache;
        private readonly IShopsRepository _repository;
        private readonly RealmManager _realmManager;
        private const double LONG_DEBOUNCE_TIME = 1d;
        private const double SHORT_DEBOUNCE_TIME = 0.4;
        private const double VERY_SHORT_DEBOUNCE_TIME = 0.01;
        private const int LIMIT_DISPLAY = 20;
        private const int TIMEOUT_SECONDS = 5;
        private const int REINDEX_AGAIN = -2;
        private const int characterLimit = 900;
        private int currentNumpadIndex;
        private int quickNumpadTabToRestore;
        private const int PACKAGE_SMART = 4;
        private const int INITIAL_PRODUCT_SIZE = 100;
        private const int INITIAL_PRODUCT_SIZE_FOR_KIOSK = 100;
        private const int LIMIT_PER_REQUEST = 5000;
        private const int DEAD_LINE_EXPIRED = 14;
        private SoundPlayer playerProductSuccess;
        private SoundPlayer playerProductNotFound;
        private SoundPlayer playerPaymentSuccessDefault;
        private SoundPlayer playerPaymentSuccessCustom;
        private bool _hasEcommerceOrderBaseline;
        private string _ecommerceBaselineKey;
        private System.Windows.Media.MediaPlayer _ecommerceSoundPlayer;
        private bool _isEcommerceSoundPlaying;
        private ReloadNumpadAddMemberType reloadNumpadAddMemberType;
        private ReloadNumpadAddNoteType reloadNumpadAddNoteType;
        private DispatcherTimer timer;
        private DispatcherTimer timerCheckResouceRAM;
        private DispatcherTimer timerEDCConnected;
        private DispatcherTimer timerLastUpdate;
        private DispatcherTimer timerPrintQRCodeEMenu;
        private DispatcherTimer timerKitchenPauseSale;
        private DispatcherTimer timerSendNotifyLine;
        private DispatcherTimer timerMoveFileCCTV;
        private DispatcherTimer timeoutMqtt;
        private DispatcherTimer timeoutNextPromotion;
        private DispatcherTimer timeoutExpirePromotion;
        public CCTVHelper _cctvHelper;
        private LibVLC videoLibVlc;
        public LibVLCSharp.Shared.MediaPlayer videoPlayer;
        private Logger _logPrinter;
        private OrderListPrintService _orderListPrintService;
        private bool _isDigitalScaleViewOpen;
        private bool _hasCheckedVersionUpdate;
        private int _selectedTabIndex;
        private bool _isEnableAvoidVat;
        private string _tableName;
        private bool _isPortraitDisplay;
        private BannerSetting _bannerSettings;
        private ImageClassifierSetting _classifierSetting;
        private bool _isKioskBackgroundVideoEnabled;
        private string _businessType;
        private bool _showGuidelinePickUpOrderAtCounter;
        private double _shippingPerKilogram;
        private double _packagingPrice;
        private Category _selectedCategory;
        private TreeItem<Category> _selectedCategoryTreeItem;
        private bool _isShowRestaurantDisplay;
        private bool _isEditingSplitPaymentPausesale;
        private bool _isShowQueueDisplay;
        private string _searchTerm;
        private Product _highlightedProduct;
        private Product _highlightedPinProduct;
        private bool _isPinProductPopupOpen;
        private DelegateCommand _toggleAvoidVatCommand;
        private DelegateCommand _toggleShowOnlyBuffetCommand;
        private DelegateCommand _loadDataCommand;
        private DelegateCommand _unLoadDataCommand;
        private DelegateCommand<string> _SelectedCategoryQuickLayoutTypeCommand;
        private DelegateCommand<string> _SelectedPinProductDisplayTypeCommand;
        private DelegateCommand<Shop> _switchManageBranchCommand;
        private DelegateCommand _closeWarningPackageExpiredCommand;
        private DelegateCommand _openExpiredWarningCommand;
        private DelegateCommand _closeWarningOverDataSizeCommand;
        private DelegateCommand _closePromotionExpireSoonCommand;
        private DelegateCommand _gotoKioskHomeCommand;
        private DelegateCommand _solveNorhowCommand;
        private DelegateCommand _resetCategoryCommand;
        private DelegateCommand _openPLUNumPadCommand;
        private DelegateCommand _toggleFooterBarcodePadCommand;
        private DelegateCommand _toggleGridBarcodePadCommand;
        private DelegateCommand _openSoftKeyboardCommand;
        private DelegateCommand _openAICameraSuggestionCommand;
        private DelegateCommand _openQueueNumPadCommand;
        private DelegateCommand _openQueueSettingsCommand;
        private DelegateCommand _openQueueHelpCommand;
        private DelegateCommand _resetQueueCommand;
        private DelegateCommand _toggleQueueMenuPopupCommand;
        private DelegateCommand<MQTTNotification> _deleteNotificationCommand;
        private DelegateCommand<MQTTNotification> _viewNotificationCommand;
        private DelegateCommand<MQTTNotification> _markAsReadNotificationCommand;
        private DelegateCommand _deleteAllNotificationCommand;
        private DelegateCommand<Product> _viewProductDetailCommand;
        private DelegateCommand<Promotion> _viewPromotionDetailCommand;
        private DelegateCommand _toggleShowOrderListForCalculateTotalWeight;
        private DelegateCommand<string> _toggleTotalPaidIncludeVatAndDiscountCommand;
        private DelegateCommand<DiscountExtra> _deleteDiscountItemCommand;
        private DelegateCommand _showMQTTClientConnectedCommand;
        private DelegateCommand _addNewGroupOrderCommand;
        private DelegateCommand<ProductGroup> _selectedGroupOrderCommand;
        private DelegateCommand<ProductGroup> _editGroupOrderCommand;
        private DelegateCommand _openEDCSettingCommend;
        private DelegateCommand _openWeightReceiptPageCommand;
        private DelegateCommand _openDigitalScaleSettingCommand;
        private DelegateCommand _openSwitchWeightScaleModeCommand;
        private DelegateCommand _loadWeightInfoSavedCommand;
        private DelegateCommand<string> _setNoteKioskCommand;
        private DelegateCommand<string> _setCurrentLanguage;
        private List<LanguageOption> _languageOptions;
        private LanguageOption _selectedLanguage;
        private bool isExiting;
        private bool _aiCameraStreamInterruptedByClose;
        private string _lastAutoAddedClassName;
        private bool _autoAddInProgress;
        private bool _isLoadingNotices;
        private bool _isEnableQuickSaleToProductPricingZero;
        private double _memoryUsed;
        private double _memoryTotal;
        private double _memoryAvailable;
        private bool _isMemoryWarning;
        private bool _showMemoryUsage;
        private bool _isProductSearchGridLayout;
        private DelegateCommand _toggleProductSearchLayoutCommand;
        private string _memoryWarningText;
        private DelegateCommand _memoryWarningCommand;
        private bool _canWebviewGoBack;
        private bool _canWebviewGoForward;
        private DateTime? _kioskBeamMidCheckedAt;
        private bool _kioskBeamMidPresent;
        private bool _isOpeningKioskPaymentChoices;
        private bool _isExactSearchEnabled;
        private DelegateCommand _toggleExactProductSearchCommand;
        private bool _tempPauseFlagsApplied;
        private DispatcherTimer _tempPauseScheduleTimer;
        private string _transactionDateTime;
        private string _selectedBuffetPromotionId;
        private string _selectedBuffetPromotionTitle;
        private BarcodeWriter _footerQRcodeZXingWriter;
        private System.Windows.Controls.PrintDialog _printDialog;
        private PrintServer _printServer;

        private void StartWebAPI(int port = 4444)
        {
            try
            {
                _httpListener = new HttpListener();
                // The "+" wildcard matches any host name in the request, so the endpoint answers
                // on every address of the machine for that port. HttpListener prefixes must end
                // with "/", which this string supplies. On Windows, registering a "+" prefix
                // usually needs a URL reservation or elevated rights. Otherwise Start throws, and
                // the catch leaves the endpoint off.
                _httpListener.Prefixes.Add($"http://+:{port}/");
                // The prefix is registered here, so a port already in use or a denied reservation
                // surfaces as an exception from this call. Nothing after it runs in that case.
                _httpListener.Start();

                // Created only after Start succeeds, so a failed start leaves any earlier source
                // untouched. The background task started next is not awaited. Exceptions from
                // inside its loop are caught there, and the task simply completes when the loop
                // exits.
                _cancellationTokenSource = new CancellationTokenSource();

                // Start handling requests in the background
                Task.Run(() => HandleHttpRequests(_cancellationTokenSource.Token));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True only when a listener exists and Start has succeeded without a later Stop or Close.
        /// For example, after a failed Start it returns false because IsListening stays false even
        /// though the field is set.
        /// </summary>
        private bool isWebAPIStarted()
        {
            return _httpListener != null && _httpListener.IsListening;
        }

        /// <summary>
        /// Serves requests strictly in sequence. Each context is awaited through ProcessRequest
        /// before the next GetContextAsync, so a second client waits until the first one's handling
        /// finishes.
        /// </summary>
        private async Task HandleHttpRequests(CancellationToken cancellationToken)
        {
            // Both conditions are checked at the top of each pass. Stopping or closing the
            // listener makes IsListening false and ends the loop. Cancelling the token alone does
            // not wake a pending wait, since GetContextAsync takes no token. The loop only notices
            // it once the await returns or throws.
            while (!cancellationToken.IsCancellationRequested && _httpListener.IsListening)
            {
                try
                {
                    // Throws if the listener is stopped or closed while waiting, and that
                    // exception goes to the catch below.
                    var context = await _httpListener.GetContextAsync();

                    // An exception from ProcessRequest also goes to the catch. Unless cancellation
                    // was requested, the loop moves on to the next request, so one failed request
                    // does not end the endpoint.
                    await ProcessRequest(context);

                }
                catch (Exception)
                {
                    // On cancellation the loop exits at once. Otherwise the error is dropped and
                    // the while condition decides what happens next, so a stopped listener still
                    // ends the loop through IsListening.
                    if (cancellationToken.IsCancellationRequested)
                        break;
                }
            }
        }

    }
}
