/*
 * Wires up the shop screen's view model: its bindable commands, its startup work and its reactions
 * to app-wide events. Most commands are built on the first read of their property and then reused,
 * each bound to a handler method of the class. The constructor stores the injected Prism services,
 * loads banner and classifier settings, applies the current settings, and subscribes to
 * event-aggregator events for PLU pad input, kiosk messages, language changes and AI camera
 * results. It then builds the AI camera suggestion child view model and routes its callbacks into
 * order entry and search, creates three rolling Serilog file loggers, and finally creates the
 * Realm manager, memory cache and product collections with their default views.
 */
using PelteVo.Models;
using Sentry;
using ZXing;
using ZXing.Common;
using Microsoft.Extensions.Caching.InMemory;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Exceptions;
using Serilog.Exceptions.Core;
using Serilog.Sinks.File;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Localization;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using PelteVo.Services;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Expression-bodied, so each read goes back to the Utility singleton and returns whatever
        /// toast notifier it holds at that moment.
        /// </summary>
        private SafeNotifier notifier => Utility.Instance.ToastNotifier;

        /// <summary>
        /// Unlike the lazily built commands below, these have private setters and must be assigned
        /// inside the class; reading one before that yields null.
        /// </summary>
        public DelegateCommand ShowTransactionCommand { get; private set; }
        public DelegateCommand ShowDailySaleSummaryCommand { get; private set; }

        public DelegateCommand LockScreenCommand { get; private set; }
        public DelegateCommand CreateQuotationCommand { get; private set; }
        public DelegateCommand ShowCustomerDisplayFullCommand { get; private set; }
        public DelegateCommand PauseSaleCommand { get; private set; }
        public DelegateCommand OpenRestaurantDisplayCommand { get; private set; }
        public DelegateCommand OpenQueueDisplayCommand { get; private set; }
        public DelegateCommand KioskModeCommand { get; private set; }
        public DelegateCommand SellOnCreditCommand { get; private set; }
        public DelegateCommand ToggleToolsMenuCommand { get; private set; }
        public DelegateCommand OpenCashDrawerCommand { get; private set; }
        public DelegateCommand TransactionShippingCommand { get; private set; }

        string _lastUpdateText = "กดอัปเดตข้อมูลล่าสุด";

        string _shopDisplayTemplate = "";
        List<Product> _baseProductList = new List<Product>();

        List<Product> _pinProductList = new List<Product>();

        bool _isCategoryTreeExpanded = true;
        string _merchantFeeDisplay = "0";
        bool _isShowRightOrderPannelForPortrait = true;
        int _discountBillType = 1;
        bool _isShowBillDiscount = true;
        string _kioskStatus = "order";
        /// <summary>
        /// The ?? assignment builds the DelegateCommand on the first read and returns that same
        /// instance on every later read, so every binding to the property shares one command
        /// object.
        /// </summary>
        public DelegateCommand SolveNorhowCommand
        {
            get
            {
                return _solveNorhowCommand ?? (_solveNorhowCommand = new DelegateCommand(OnSolveNorhow));
            }
        }

        public DelegateCommand ResetCategoryCommand
        {
            get
            {
                return _resetCategoryCommand ?? (_resetCategoryCommand = new DelegateCommand(OnResetCategory));
            }
        }

        public DelegateCommand OpenPLUNumPadCommand
        {
            get
            {
                return _openPLUNumPadCommand ?? (_openPLUNumPadCommand = new DelegateCommand(OnOpenPLUNumPad));
            }
        }

        public DelegateCommand ToggleFooterBarcodePadCommand
        {
            get
            {
                return _toggleFooterBarcodePadCommand ?? (_toggleFooterBarcodePadCommand = new DelegateCommand(OnToggleFooterBarcodePad));
            }
        }


        public DelegateCommand ToggleGridBarcodePadCommand
        {
            get
            {
                return _toggleGridBarcodePadCommand ?? (_toggleGridBarcodePadCommand = new DelegateCommand(OnToggleGridBarcodePad));
            }
        }
        public DelegateCommand OpenSoftKeyboardCommand
        {
            get
            {
                return _openSoftKeyboardCommand ?? (_openSoftKeyboardCommand = new DelegateCommand(OnOpenSoftKeyboard));
            }
        }

        private void OnOpenBarcodeSimulator()
        {
        }

        private void OnDebugMenuChanged()
        {
        }

        public DelegateCommand OpenAICameraSuggestionCommand
        {
            get
            {
                // DelegateCommand takes an Action, so this awaiting lambda runs as async void:
                // Execute returns as soon as OnOpenAICameraSuggestion first yields.
                return _openAICameraSuggestionCommand ?? (_openAICameraSuggestionCommand = new DelegateCommand(async () => await OnOpenAICameraSuggestion()));
            }
        }

        public DelegateCommand OpenQueueNumPadCommand
        {
            get
            {
                return _openQueueNumPadCommand ?? (_openQueueNumPadCommand = new DelegateCommand(OnOpenQueueNumPad));
            }
        }

        public DelegateCommand OpenQueueSettingsCommand
        {
            get
            {
                return _openQueueSettingsCommand ?? (_openQueueSettingsCommand = new DelegateCommand(OnOpenQueueSettings));
            }
        }

        public DelegateCommand OpenQueueHelpCommand
        {
            get
            {
                return _openQueueHelpCommand ?? (_openQueueHelpCommand = new DelegateCommand(OnOpenQueueHelp));
            }
        }

        public DelegateCommand ResetQueueCommand
        {
            get
            {
                return _resetQueueCommand ?? (_resetQueueCommand = new DelegateCommand(OnResetQueue));
            }
        }

        public DelegateCommand ToggleQueueMenuPopupCommand
        {
            get
            {
                return _toggleQueueMenuPopupCommand ?? (_toggleQueueMenuPopupCommand = new DelegateCommand(OnToggleQueueMenuPopup));
            }
        }

        /// <summary>
        /// Starts at 7; the "EXIT" kiosk message sets it to 0 before calling ExitKioskMode, while
        /// "EXIT_WITH_COUNT_DOWN" leaves it alone.
        /// </summary>
        int _kioskExitCountDown = 7;
        /// <summary>
        /// Translated once, when the field is initialised, so the title uses the language active at
        /// construction time.
        /// </summary>
        string _kioskExitButtonTitle = "Exit".Translate();

        public DelegateCommand<string> SelectedTabsCommand { get; private set; }

        public DelegateCommand<MQTTNotification> DeleteNotificationCommand
        {
            get
            {
                return _deleteNotificationCommand ?? (_deleteNotificationCommand = new DelegateCommand<MQTTNotification>(OnDeleteNotification));
            }
        }

        public DelegateCommand<MQTTNotification> ViewNotificationCommand
        {
            get
            {
                return _viewNotificationCommand ?? (_viewNotificationCommand = new DelegateCommand<MQTTNotification>(OnViewNotification));
            }
        }

        public DelegateCommand<MQTTNotification> MarkAsReadNotificationCommand
        {
            get
            {
                return _markAsReadNotificationCommand ?? (_markAsReadNotificationCommand = new DelegateCommand<MQTTNotification>(OnMarkAsReadNotification));
            }
        }

        public DelegateCommand DeleteAllNotificationCommand
        {
            get
            {
                return _deleteAllNotificationCommand ?? (_deleteAllNotificationCommand = new DelegateCommand(OnDeleteAllNotification));
            }
        }


        public DelegateCommand<Product> ViewProductDetailCommand
        {
            get
            {
                return _viewProductDetailCommand ?? (_viewProductDetailCommand = new DelegateCommand<Product>(OnViewProductDetailForPromotion));
            }
        }

        public DelegateCommand<Promotion> ViewPromotionDetailCommand
        {
            get
            {
                return _viewPromotionDetailCommand ?? (_viewPromotionDetailCommand = new DelegateCommand<Promotion>(OnViewPromotionDetail));
            }
        }

        public DelegateCommand ToggleShowOrderListForCalculateTotalWeight
        {
            get
            {
                return _toggleShowOrderListForCalculateTotalWeight ?? (_toggleShowOrderListForCalculateTotalWeight = new DelegateCommand(OnToggleShowOrderListForCalculateTotalWeight));
            }
        }

        public DelegateCommand<string> ToggleTotalPaidIncludeVatAndDiscountCommand
        {
            get
            {
                return _toggleTotalPaidIncludeVatAndDiscountCommand ?? (_toggleTotalPaidIncludeVatAndDiscountCommand = new DelegateCommand<string>(OnToggleTotalPaidIncludeVatAndDiscount));
            }
        }

        public DelegateCommand<DiscountExtra> DeleteDiscountItemCommand
        {
            get
            {
                return _deleteDiscountItemCommand ?? (_deleteDiscountItemCommand = new DelegateCommand<DiscountExtra>(OnDeleteDiscountItem));
            }
        }

        public DelegateCommand ShowMQTTClientConnectedCommand
        {
            get
            {
                return _showMQTTClientConnectedCommand ?? (_showMQTTClientConnectedCommand = new DelegateCommand(OnShowMQTTClientConnected));
            }
        }

        public DelegateCommand AddNewGroupOrderCommand
        {
            get
            {
                return _addNewGroupOrderCommand ?? (_addNewGroupOrderCommand = new DelegateCommand(OnAddNewGroupOrder));
            }
        }

        public DelegateCommand<ProductGroup> SelectedGroupOrderCommand
        {
            get
            {
                return _selectedGroupOrderCommand ?? (_selectedGroupOrderCommand = new DelegateCommand<ProductGroup>(OnSelectedGroupOrder));
            }
        }

        public DelegateCommand<ProductGroup> EditGroupOrderCommand
        {
            get
            {
                return _editGroupOrderCommand ?? (_editGroupOrderCommand = new DelegateCommand<ProductGroup>(OnEditGroupOrder));
            }
        }

        public DelegateCommand OpenEDCSettingCommend
        {
            get
            {
                return _openEDCSettingCommend ?? (_openEDCSettingCommend = new DelegateCommand(OnOpenEDCSetting));
            }
        }

        public DelegateCommand OpenWeightReceiptPageCommand
        {
            get
            {
                // The non-generic DelegateCommand needs an Action, so OnOpenWeightReceiptPageAsync
                // is passed as a void-returning method group despite its suffix.
                return _openWeightReceiptPageCommand ?? (_openWeightReceiptPageCommand = new DelegateCommand(OnOpenWeightReceiptPageAsync));
            }
        }

        public DelegateCommand OpenDigitalScaleSettingCommand
        {
            get
            {
                return _openDigitalScaleSettingCommand ?? (_openDigitalScaleSettingCommand = new DelegateCommand(OnOpenDigitalScaleSetting));
            }
        }

        public DelegateCommand OpenSwitchWeightScaleModeCommand
        {
            get
            {
                return _openSwitchWeightScaleModeCommand ?? (_openSwitchWeightScaleModeCommand = new DelegateCommand(OnOpenSwitchWeightScaleMode));
            }
        }

        public DelegateCommand LoadWeightInfoSavedCommand
        {
            get
            {
                return _loadWeightInfoSavedCommand ?? (_loadWeightInfoSavedCommand = new DelegateCommand(OnLoadWeightInfoFromPauseHistory));
            }
        }

        public DelegateCommand<string> SetNoteKioskCommand
        {
            get
            {
                return _setNoteKioskCommand ?? (_setNoteKioskCommand = new DelegateCommand<string>(OnSetNoteKiosk));
            }
        }
        /// <summary>
        /// A command despite its name; it passes its string parameter straight to
        /// OnSetCurrentLanguage.
        /// </summary>
        public DelegateCommand<string> SetCurrentLanguage
        {
            get
            {
                return _setCurrentLanguage ?? (_setCurrentLanguage = new DelegateCommand<string>(OnSetCurrentLanguage));
            }
        }

        public List<LanguageOption> LanguageOptions
        {
            get { return _languageOptions; }
            set { SetProperty(ref _languageOptions, value); }
        }

        /// <summary>
        /// Selecting a language in the UI sets this property; OnTranslationLanguageChanged writes
        /// the backing field directly instead, to update the selection without re-triggering
        /// OnLanguageSelected.
        /// </summary>
        public LanguageOption SelectedLanguage
        {
            get { return _selectedLanguage; }
            set
            {
                SetProperty(ref _selectedLanguage, value);
                // SetProperty's result is ignored, so OnLanguageSelected runs for any non-null
                // value, even when it equals the current selection; setting null stores null but
                // triggers nothing.
                if (value != null)
                {
                    OnLanguageSelected(value);
                }
            }
        }

        string _bgPath = "";
        string _kioskBackgroundVideoPath = "";

        int _highlightedProductIndex = -1;
        int _highlightedPinProductIndex = -1;

        /// <summary>
        /// Each DispatcherTimer binds to the dispatcher of the thread that constructs the view
        /// model, and does nothing until an interval and Tick handler are set and it is started.
        /// </summary>
        System.Windows.Threading.DispatcherTimer debounceEvent = new System.Windows.Threading.DispatcherTimer();
        System.Windows.Threading.DispatcherTimer tabDT = new System.Windows.Threading.DispatcherTimer();
        System.Windows.Threading.DispatcherTimer openSOLVENORhowDT = new System.Windows.Threading.DispatcherTimer();
        bool _isShowBarcodePadButton = true;
        string _lastSelectedCategoryId = "";
        System.Windows.Threading.DispatcherTimer refreshDT = new System.Windows.Threading.DispatcherTimer();
        public List<Product> ProductsInProgress = new List<Product>();
        System.Windows.Threading.DispatcherTimer filterDT = new System.Windows.Threading.DispatcherTimer();
        System.Windows.Threading.DispatcherTimer printPromptPayDT = new System.Windows.Threading.DispatcherTimer();
        System.Windows.Threading.DispatcherTimer printDeliveryDT = new System.Windows.Threading.DispatcherTimer();
        System.Windows.Threading.DispatcherTimer printOrderDT = new System.Windows.Threading.DispatcherTimer();
        System.Windows.Threading.DispatcherTimer printTicketDT = new System.Windows.Threading.DispatcherTimer();
        System.Windows.Threading.DispatcherTimer printPauseSaleDT = new System.Windows.Threading.DispatcherTimer();

        private string lastToastMessage = string.Empty;

        bool _showOnlyBuffet = true;

        public List<int> indexTreeItems = new List<int>();
        string _fromPage = "";

        string _queueReceiptPrefix = "";
        string _queueOrderPrefix = "";
        string _queuePauseSalePrefix = "";

        /// <summary>
        /// Initial and maximum count of 1, so only one caller holds it at a time and the first wait
        /// succeeds at once; code that takes it runs its queue-number work one call at a time.
        /// </summary>
        readonly SemaphoreSlim _queueNumberLock = new SemaphoreSlim(1, 1);
        bool _isShowPauseSaleButton = true;

        string _scheduledQueueResetTime = "";

        int DAY_TIME_AUTO_SYNC = 24;

        /// <summary>
        /// Add returns false for an order ID already recorded, which lets callers tell a repeated
        /// e-commerce order from a new one.
        /// </summary>
        private readonly HashSet<string> _seenEcommerceOrderIds = new HashSet<string>();
        /// <summary>
        /// Pending sound keys come out in first-in, first-out order.
        /// </summary>
        private readonly Queue<string> _pendingEcommerceSounds = new Queue<string>();

        bool _isShowTotalPaidIncludeVateAndDiscount = true;

        /// <summary>
        /// The indexer throws KeyNotFoundException for an absent key, so lookups of a category with
        /// no entry need TryGetValue or ContainsKey.
        /// </summary>
        Dictionary<string, List<Category>> _categoryChildrenMap = new Dictionary<string, List<Category>>();

        /// <summary>
        /// Order matters here: the services are stored first because RegisterPLUEvents and every
        /// Subscribe below go through _ea; the stopwatch covers the whole constructor body so the
        /// final log line reports its total cost.
        /// </summary>
        public ShopTabsViewModel(
            IEventAggregator ea,
            IRegionManager regionManager,
            IDialogService dialogService,
            IShopsRepository repository)
        {
            // ep1.6: timing instrumentation — confirms whether Prism→ctor is all cost.
            var sw = Stopwatch.StartNew();
            // Uses the static Serilog Log rather than _log, because _log is only created further
            // down.
            Log.Information("ShopTabsViewModel: ctor start");

            _ea = ea;
            _regionManager = regionManager;
            _dialogService = dialogService;
            _repository = repository;

            LoadBannerSettings();
            LoadClassifierSettings();
            // Passes true at startup; the business-type event handler below passes false and then
            // calls ReRenderView.
            OnChangedSettings(true);

            RegisterPLUEvents();

            // Without a ThreadOption, Prism delivers on the publisher's thread, so
            // LoadBannerSettings runs on whichever thread publishes the event.
            _ea.GetEvent<BannerSettingsChangedEvent>().Subscribe(LoadBannerSettings);
            _ea.GetEvent<MQTTSettingsBusinessTypeSentEvent>().Subscribe(() =>
            {
                OnChangedSettings(false);
                ReRenderView();
            });

            _ea.GetEvent<KioskMessageSentEvent>().Subscribe(OnKioskEventHandler);
            _ea.GetEvent<LanguageSettingsSentEvent>().Subscribe(OnLanguageSettingsChanged);
            // Only payloads named "isLoadingWebview" are handled, and a null payload is skipped by
            // the ?. check. The comparison is ordinal and case-sensitive, so "true" sets the flag
            // while "True" or "1" clears it.
            _ea.GetEvent<ShopTabsSentEvent>().Subscribe(data => { if (data?.name == "isLoadingWebview") isLoadingWebview = data.value == "true"; }, ThreadOption.UIThread);
            // A plain .NET event on the singleton, so the TranslationManager keeps a reference to
            // this view model for as long as the handler stays attached.
            Localization.TranslationManager.Instance.LanguageChanged += OnTranslationLanguageChanged;

            // AI events — ThreadOption.UIThread because handler opens dialogs / mutates VMs.
            _ea.GetEvent<AIClassifierPredictionEvent>().Subscribe(result => OpenAICameraSuggestionView(result), ThreadOption.UIThread);
            _ea.GetEvent<AIClassifierMultiPredictEvent>().Subscribe(result => OpenAICameraSuggestionView(result), ThreadOption.UIThread);
            _ea.GetEvent<AICameraSuggestionCloseRequestEvent>().Subscribe(() => CloseAICameraSuggestion(), ThreadOption.UIThread);
            // With ThreadOption.UIThread the async lambda starts on the UI thread and runs as
            // async void; the publisher does not wait for the resume to finish.
            _ea.GetEvent<AICameraSuggestionResumeRequestEvent>().Subscribe(async () => await ResumeAICameraSuggestionAfterSettingsAsync(), ThreadOption.UIThread);

            // v5.0 AI Camera Suggestion — wire ViewModel callbacks (กด ✅ product-card → AddToOrder, search
            // → ค้นหา, retry / settings handlers) ตั้งแต่ ctor เพื่อให้ ScanResult state transitions
            // ทำงานได้เลยแม้ no event signal จาก EA.
            AICameraSuggestionVM = new AICameraSuggestionViewModel(_ea, repository);
            // A null product is ignored; otherwise the product's code goes through the same
            // add-to-order path as a barcode scan or PLU entry, so a confirmed suggestion behaves
            // like scanning that code.
            AICameraSuggestionVM.Confirmed += async (product) =>
            {
                if (product == null) return;
                await OnScanBarcodeAddProductToOrderListAsync(product.code);
            };
            // Puts the suggested name into SearchTerm, then focuses the search box so the user can
            // refine the search from there.
            AICameraSuggestionVM.SearchRequested += (name) =>
            {
                SearchTerm = name;
                OnFocusSearchTextBox();
            };
            // The child is reset to its scanning state before the camera view is reopened, so the
            // reopened view starts in scanning rather than showing the old result.
            AICameraSuggestionVM.RetryRequested += async () =>
            {
                AICameraSuggestionVM.ResetToScanning();
                await OnOpenAICameraSuggestion();
            };
            // The suggestion view is closed before the classifier settings dialog opens; the
            // dialog callback ignores its result r and always resumes the suggestion, whether
            // settings were saved or cancelled.
            AICameraSuggestionVM.SettingsRequested += () =>
            {
                CloseAICameraSuggestion();
                DialogParameters parameters = new DialogParameters();
                _dialogService.ShowDialogSafe(nameof(solbeto.Views.ImageClassifierSettingsView), parameters, async (r) =>
                {
                    await ResumeAICameraSuggestionAfterSettingsAsync();
                });
            };

            // All three log files share the OBLAREX\Logs folder under the user's local
            // application data.
            var logPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"OBLAREX\Logs");

            // General log: rolls daily, keeps DEAD_LINE_EXPIRED files, caps each file at
            // 1,073,741,824 bytes (1024³, 1 GiB), and shared: true lets more than one process
            // write the same file. With rollOnFileSizeLimit unset, Serilog stops writing to that
            // day's file once it reaches the cap instead of starting a new one.
            _log = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(logPath, @"log.txt"),
                retainedFileCountLimit: DEAD_LINE_EXPIRED,
                fileSizeLimitBytes: 1_073_741_824,
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                shared: true).CreateLogger();


            // Printer log: same rolling and size limits, but its template drops the level, time
            // zone and exception, so each line carries only a timestamp and the message.
            _logPrinter = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(logPath, @"log-printer.txt"),
                retainedFileCountLimit: DEAD_LINE_EXPIRED,
                fileSizeLimitBytes: 1_073_741_824,
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Message:lj}{NewLine}",
                shared: true).CreateLogger();

            // Error log: each event is written as a JSON object followed by a blank line ("\n\n"
            // is the closing delimiter), with exception properties expanded by the default
            // destructurers. It keeps a fixed 7 files, independent of DEAD_LINE_EXPIRED.
            _logError = new LoggerConfiguration()
                .Enrich.WithExceptionDetails(new DestructuringOptionsBuilder().WithDefaultDestructurers())
                .WriteTo
                .File(
                    new Serilog.Formatting.Json.JsonFormatter("\n\n", renderMessage: true),
                    Path.Combine(logPath, @"error.txt"),
                    retainedFileCountLimit: 7,
                    fileSizeLimitBytes: 1_073_741_824L,
                    rollingInterval: RollingInterval.Day,
                    shared: true)
                .CreateLogger();


            // The log lines on both sides of the RealmManager creation let its cost be read apart
            // from the total constructor time.
            Log.Information("ShopTabsViewModel: ctor — creating RealmManager");
            _realmManager = new RealmManager();
            Log.Information("ShopTabsViewModel: ctor — RealmManager created");

            memoryCache = new MemoryCache();

            ProductList = new SmartObservableCollection<Product>();
            ProductLiteList = new SmartObservableCollection<ProductLite>();

            // GetDefaultView returns the shared default view of each collection, so filters or
            // sorting set through these views apply to every binding that uses that collection's
            // default view. The views need the collections, so they are created only after them.
            ProductListCollectionView = CollectionViewSource.GetDefaultView(ProductList);
            ProductLiteListCollectionView = CollectionViewSource.GetDefaultView(ProductLiteList);

            SequenceGroupDict = new Dictionary<string, string>();

            sw.Stop();
            Log.Information("ShopTabsViewModel: ctor finished in {Elapsed} ms", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// All four subscriptions use Prism's default publisher-thread delivery; each handler
        /// forwards to the existing order-list operations.
        /// </summary>
        private void RegisterPLUEvents()
        {
            _ea.GetEvent<PLUPadAddOrderEvent>().Subscribe(OnPLUPadAddOrderEvent);
            _ea.GetEvent<PLUPadClearAllOrdersEvent>().Subscribe(OnPLUPadClearAllOrdersEvent);
            _ea.GetEvent<PLUPadIncreaseQtyEvent>().Subscribe(OnPLUPadIncreaseQtyEvent);
            _ea.GetEvent<PLUPadDecreaseQtyEvent>().Subscribe(OnPLUPadDecreaseQtyEvent);
        }

        /// <summary>
        /// Maps the new culture name to a language code and looks up the matching option. A null
        /// option list, no match, or the option already selected changes nothing. Otherwise the
        /// field is written directly so the SelectedLanguage setter's OnLanguageSelected call is
        /// skipped and the language change is not re-entered, and PropertyChanged is raised so the
        /// bound selector still updates.
        /// </summary>
        private void OnTranslationLanguageChanged(object sender, EventArgs e)
        {
            CurrentLanguage = Utility.Instance.GetLangCodeByCultureInfo(Localization.TranslationManager.Instance.CurrentLanguage.Name);
            var option = LanguageOptions?.FirstOrDefault(x => x.Code == CurrentLanguage);
            if (option != null && option != _selectedLanguage)
            {
                _selectedLanguage = option;
                RaisePropertyChanged(nameof(SelectedLanguage));
            }
        }

        /// <summary>
        /// async void handler: the typed PLU value is treated as a product code on the barcode
        /// path, and the op_plu stat count goes up only after that add completes; if the add
        /// throws, the count is not increased.
        /// </summary>
        private async void OnPLUPadAddOrderEvent(string value)
        {
            await OnScanBarcodeAddProductToOrderListAsync(value);
            Utility.Instance.IncreaseStatCount(StatCountKey.op_plu);
        }

        private void OnPLUPadClearAllOrdersEvent()
        {
            OnClearOrderAllCommand();
        }

        /// <summary>
        /// Acts on the last line of the order list, the most recently appended one; a null or empty
        /// list is ignored.
        /// </summary>
        private void OnPLUPadIncreaseQtyEvent()
        {
            if (OrderProductList == null || OrderProductList.Count == 0) return;

            var product = OrderProductList.Last();
            OnPlusOrderQty(product);
        }

        /// <summary>
        /// A stock of 1 on the last line means one more decrement would reach zero, so the line is
        /// deleted instead. For example, stock 3 goes through OnMinusOrderQty to 2, while stock 1
        /// goes through OnDeleteOrder and the line disappears.
        /// </summary>
        private void OnPLUPadDecreaseQtyEvent()
        {
            if (OrderProductList == null || OrderProductList.Count == 0) return;

            var product = OrderProductList.Last();
            if (product.stock == 1) //Remove
            {
                OnDeleteOrder(product);
            }
            else
            {
                OnMinusOrderQty(product);
            }
        }

        /// <summary>
        /// Waits 3 seconds, then reads the configured port from webAPI; zero or negative leaves the
        /// server off, and an already running server is not started twice. Before starting, it
        /// sends a Telegram debug notice naming the shop, email, port and version, using "Unknown"
        /// for shop and email when ShopSetting is null. A toast confirms the start.
        /// </summary>
        private async void StartWebServer()
        {
            await Task.Delay(3000);

            var webAPI = Utility.Instance.GetPrinterTechnicalConfiguration().webAPI;
            if (webAPI > 0 && !isWebAPIStarted())
            {
                var shopName = ShopSetting != null ? ShopSetting.name : "Unknown";
                var email = ShopSetting != null ? ShopSetting.email : "Unknown";
                var msg = $"Web API Starting\nShop: {shopName}\nEmail: {email}\nPort: {webAPI}\nPlatform: Windows\nVer: {Version}";
                Utility.Instance.NotifyTelegramCodeMobiles(msg, Model.Enum.TelegramChannel.OBLAREX_DEBUG, "");

                StartWebAPI(webAPI);
                ToastMessage($"Web API started: {webAPI}", true, "success");
            }
        }

        /// <summary>
        /// Kiosk control messages are matched exactly and case-sensitively; any other string is
        /// ignored. "EXIT" zeroes the countdown before calling ExitKioskMode, while
        /// "EXIT_WITH_COUNT_DOWN" goes through OnExitKioskMode and leaves the countdown as it is.
        /// </summary>
        void OnKioskEventHandler(string message)
        {
            switch (message)
            {
                case "EXIT":
                    _kioskExitCountDown = 0;
                    ExitKioskMode();
                    break;

                case "EXIT_WITH_COUNT_DOWN":
                    OnExitKioskMode();
                    break;

                case "RELOAD":
                    OnRefreshData();
                    break;

                case "GO_HOME_PAGE":
                    OnGotoKioskHome();
                    break;

                case "OPEN_TRANSACTION_HISTORY":
                    OnShowTransaction();
                    break;
            }
        }
    }

}
