/*
 * Drives a dialog that shows the restaurant's tables as a grid of cells that can be filtered by
 * status and group, building the list from open sales plus a table layout. In parent or standalone
 * mode the sales are read locally through GetPauseSaleAll and reloaded when an order-all event
 * arrives. In child mode a summary request is published through the event aggregator, and the
 * reply, guarded by a one-second countdown timer, fills the grid. Loads end in
 * MapingRenderPauseSaleList, which pads the list to the configured table count and reapplies the
 * Contains filter. Subscriptions made in the constructor are released in OnDialogClosed by the
 * same mode tests, and cell size changes are merged back into the saved layout JSON.
 */
using Newtonsoft.Json;
using OpenCvSharp.Dnn;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using Realms;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;
using ZXing;

namespace solbeto.ViewModels
{
    public class RestaurantDisplayViewModel : BindableBase, IDialogAware
    {
        private string _title = "RestaurantTitle".Translate();
        /// <summary>
        /// Dialog host name passed to the alert and confirm helpers so that their dialogs open
        /// inside this view's host.
        /// </summary>
        private const string RESTAURANT_DIALOG_HOST = "RestaurantDisplayDialogHost";
        /// <summary>
        /// Seconds left before the pending MQTT request counts as unanswered; TimeoutMqtt_Tick
        /// decrements it once per tick and StopMqttTimeout resets it to 0.
        /// </summary>
        public int remainingMqttTimeout { get; set; }
        /// <summary>
        /// Countdown used for each request this view publishes. Because the tick only fires the
        /// timeout once the counter is already 0, a value of 5 reports the timeout on the sixth
        /// tick, about six seconds after StartMQttimeout.
        /// </summary>
        const int TIMEOUT_SECONDS = 5;

        bool _isJustPaid;
        /// <summary>
        /// Read from the isJustPaid dialog parameter; the shown code only stores it for binding.
        /// </summary>
        public bool isJustPaid { get => _isJustPaid; set => SetProperty(ref _isJustPaid, value); }

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        bool _isLoading;

        /// <summary>
        /// Busy flag set by ShowLoading and cleared by HideLoading; it stays true while a local
        /// load or an MQTT request is outstanding.
        /// </summary>
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }
        bool _isKitchenDisplayMode;

        /// <summary>
        /// True when at least one kitchen display record exists; set once in OnDialogOpened.
        /// </summary>
        public bool isKitchenDisplayMode
        {
            get { return _isKitchenDisplayMode; }
            set { SetProperty(ref _isKitchenDisplayMode, value); }
        }

        string _lastTopic;

        /// <summary>
        /// Topic of the request currently awaited, with an empty string meaning nothing is pending.
        /// TimeoutMqtt_Tick checks it for "summary/request" to choose between closing the dialog
        /// and offering a resend.
        /// </summary>
        public string LastTopic
        {
            get { return _lastTopic; }
            set { SetProperty(ref _lastTopic, value); }
        }

        InfoResponseMQTTList<PauseSaleMQTT> _lastDataForMQTT;

        /// <summary>
        /// Body that is republished by the resend choice in TimeoutMqtt_Tick and by the follow-up
        /// update in OnGetOrderResponse; set to null when a reply completes the exchange.
        /// </summary>
        public InfoResponseMQTTList<PauseSaleMQTT> LastDataForMQTT
        {
            get { return _lastDataForMQTT; }
            set { SetProperty(ref _lastDataForMQTT, value); }
        }

        PauseSale _lastDataForPrint;

        public PauseSale LastDataForPrint
        {
            get { return _lastDataForPrint; }
            set { SetProperty(ref _lastDataForPrint, value); }
        }

        ActionPauseSaleType _actionType;

        /// <summary>
        /// Mode the dialog was opened with. ManageGroup makes Contains show ungrouped tables, and
        /// Add makes OnGetOrderResponse send one follow-up update before resetting it to None.
        /// </summary>
        public ActionPauseSaleType ActionType
        {
            get { return _actionType; }
            set { SetProperty(ref _actionType, value); }
        }

        QRCodeEMenuDynamicTemplateView _qrCodeEMenuDynamicTemplateView;
        public QRCodeEMenuDynamicTemplateView _QRCodeEMenuDynamicTemplateView
        {
            get { return _qrCodeEMenuDynamicTemplateView; }
            set { SetProperty(ref _qrCodeEMenuDynamicTemplateView, value); }
        }

        Model.Printer _selectedPrinter;

        public Model.Printer SelectedPrinter
        {
            get { return _selectedPrinter; }
            set { SetProperty(ref _selectedPrinter, value); }
        }

        int _whiteSpaceFooterReceipt;

        public int WhiteSpaceFooterReceipt
        {
            get { return _whiteSpaceFooterReceipt; }
            set { SetProperty(ref _whiteSpaceFooterReceipt, value); }
        }
        int _printerType;

        public int PrinterType
        {
            get { return _printerType; }
            set { SetProperty(ref _printerType, value); }
        }

        ObservableCollection<QRCodeEMenu> _QRCodeEMenuList;

        public ObservableCollection<QRCodeEMenu> QRCodeEMenuList
        {
            get { return _QRCodeEMenuList; }
            set { SetProperty(ref _QRCodeEMenuList, value); }
        }

        string _eMenuQRCodeType;

        public string EMenuQRCodeType
        {
            get { return _eMenuQRCodeType; }
            set { SetProperty(ref _eMenuQRCodeType, value); }
        }

        string _qrcodeDateTime;

        public string QRCodeDateTime
        {
            get { return _qrcodeDateTime; }
            set { SetProperty(ref _qrcodeDateTime, value); }
        }

        string _buffetEndServiceDateTime;

        public string BuffetEndServiceDateTime
        {
            get { return _buffetEndServiceDateTime; }
            set { SetProperty(ref _buffetEndServiceDateTime, value); }
        }

        DateTime _currentTime;

        public DateTime CurrentTime
        {
            // Updated every second by LastUpdate_Tick.
            get { return _currentTime; }
            set { SetProperty(ref _currentTime, value); }
        }

        PauseSale _pauseSaleAdd;

        /// <summary>
        /// Sale passed in through the PauseSale parameter; together with ActionType Add it triggers
        /// the follow-up update request in OnGetOrderResponse.
        /// </summary>
        public PauseSale PauseSaleAdd
        {
            get => _pauseSaleAdd;
            set => SetProperty(ref _pauseSaleAdd, value);
        }

        ObservableCollection<PauseSale> _pauseSaleList;

        /// <summary>
        /// Table list behind the grid. Writers replace the whole collection instead of editing it,
        /// so MapingRenderPauseSaleList fetches a fresh default view each time.
        /// </summary>
        public ObservableCollection<PauseSale> PauseSaleList
        {
            get => _pauseSaleList;
            set => SetProperty(ref _pauseSaleList, value);
        }

        ObservableCollection<PauseSale> _actionPauseSaleList;

        public ObservableCollection<PauseSale> ActionPauseSaleList
        {
            get => _actionPauseSaleList;
            set => SetProperty(ref _actionPauseSaleList, value);
        }

        PauseSale _selectedPauseSale;

        public PauseSale SelectedPauseSale
        {
            get { return _selectedPauseSale; }
            set { SetProperty(ref _selectedPauseSale, value); }
        }

        PauseSale _lastSelectedPauseSale;

        public PauseSale LastSelectedPauseSale
        {
            get { return _lastSelectedPauseSale; }
            set { SetProperty(ref _lastSelectedPauseSale, value); }
        }

        SolveNorettings _solveNorettings;

        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }

        List<KitchenDisplayData> _kitchenDisplayList;
        public List<KitchenDisplayData> KitchenDisplayList { get => _kitchenDisplayList; set => SetProperty(ref _kitchenDisplayList, value); }
        List<PauseSale> _titleTableList;
        /// <summary>
        /// Table layout loaded in OnDialogOpened; it supplies each table's name and group, matched
        /// to sales by table_no in MapingRenderPauseSaleList.
        /// </summary>
        public List<PauseSale> TitleTableList { get => _titleTableList; set => SetProperty(ref _titleTableList, value); }

        List<StringData> _statusList;
        public List<StringData> StatusList { get => _statusList; set => SetProperty(ref _statusList, value); }

        StringData _selectedStatus;
        /// <summary>
        /// Assigning Filter again makes the ListCollectionView run Contains over every item, so a
        /// status change refilters at once. Before the view exists the value is only stored, and
        /// MapingRenderPauseSaleList picks it up when it sets the filter.
        /// </summary>
        public StringData SelectedStatus
        {
            get => _selectedStatus;
            set
            {
                SetProperty(ref _selectedStatus, value);
                if (PauseSaleListCollectionView != null)
                {
                    PauseSaleListCollectionView.Filter = Contains;
                }
            }
        }

        TemplatePauseSale _templatePauseSale;

        public TemplatePauseSale TemplatePauseSale
        {
            get { return _templatePauseSale; }
            set { SetProperty(ref _templatePauseSale, value); }
        }

        Shop _shopSetting;

        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        string _lastUpdateText;

        public string LastUpdateText
        {
            get { return _lastUpdateText; }
            set { SetProperty(ref _lastUpdateText, value); }
        }

        RawSummaryReceipt _rawSummaryReceipt;
        public RawSummaryReceipt RawSummaryReceipt
        {
            get => _rawSummaryReceipt;
            set => SetProperty(ref _rawSummaryReceipt, value);
        }

        ShopCurrency _shopCurrency;
        public ShopCurrency ShopCurrency
        {
            get => _shopCurrency;
            set => SetProperty(ref _shopCurrency, value);
        }

        Staff _staffData;

        public Staff StaffData
        {
            get => _staffData;
            set => SetProperty(ref _staffData, value);
        }

        Staff _selectedActualStaff;

        public Staff SelectedActualStaff
        {
            get => _selectedActualStaff;
            set => SetProperty(ref _selectedActualStaff, value);
        }

        List<Staff> _staffList;

        public List<Staff> StaffList
        {
            get => _staffList;
            set => SetProperty(ref _staffList, value);
        }

        List<Member> _memberList;

        public List<Member> MemberList
        {
            get { return _memberList; }
            set { SetProperty(ref _memberList, value); }
        }

        List<Product> _baseProductList = new List<Product>();

        public List<Product> BaseProductList
        {
            get { return _baseProductList; }
            set { SetProperty(ref _baseProductList, value); }
        }

        List<ProductTopping> _toppingList;

        public List<ProductTopping> ToppingList
        {
            get { return _toppingList; }
            set { SetProperty(ref _toppingList, value); }
        }

        ListCollectionView _pauseSaleListCollectionView;

        /// <summary>
        /// Default view of PauseSaleList filtered by Contains; rebuilt whenever PauseSaleList is
        /// replaced and refreshed once a minute by LastUpdate_Tick so that time-based statuses stay
        /// current.
        /// </summary>
        public ListCollectionView PauseSaleListCollectionView
        {
            get => _pauseSaleListCollectionView;
            set => SetProperty(ref _pauseSaleListCollectionView, value);
        }

        ListCollectionView _actionPauseSaleListCollectionView;

        public ListCollectionView ActionPauseSaleListCollectionView
        {
            get => _actionPauseSaleListCollectionView;
            set => SetProperty(ref _actionPauseSaleListCollectionView, value);
        }

        PermissionData _permission;

        public PermissionData Permission
        {
            get => _permission;
            set => SetProperty(ref _permission, value);
        }

        /// <summary>
        /// Default cell width. The step commands keep it between 50 and 400, and a saved layout
        /// overrides it in LoadCellSizeSettings.
        /// </summary>
        private int _cellWidth = 250;
        public int CellWidth
        {
            get { return _cellWidth; }
            set { SetProperty(ref _cellWidth, value); }
        }

        /// <summary>
        /// Default cell height. The step commands keep it between 50 and 250, and a saved layout
        /// overrides it in LoadCellSizeSettings.
        /// </summary>
        private int _cellHeight = 150;
        public int CellHeight
        {
            get { return _cellHeight; }
            set { SetProperty(ref _cellHeight, value); }
        }

        private DelegateCommand _increaseCellWidthCommand;
        /// <summary>
        /// Each command is created on first access and then reused.
        /// </summary>
        public DelegateCommand IncreaseCellWidthCommand => _increaseCellWidthCommand
            ?? (_increaseCellWidthCommand = new DelegateCommand(OnIncreaseCellWidth));

        private DelegateCommand _decreaseCellWidthCommand;
        public DelegateCommand DecreaseCellWidthCommand => _decreaseCellWidthCommand
            ?? (_decreaseCellWidthCommand = new DelegateCommand(OnDecreaseCellWidth));

        private DelegateCommand _increaseCellHeightCommand;
        public DelegateCommand IncreaseCellHeightCommand => _increaseCellHeightCommand
            ?? (_increaseCellHeightCommand = new DelegateCommand(OnIncreaseCellHeight));

        private DelegateCommand _decreaseCellHeightCommand;
        public DelegateCommand DecreaseCellHeightCommand => _decreaseCellHeightCommand
            ?? (_decreaseCellHeightCommand = new DelegateCommand(OnDecreaseCellHeight));

        private DelegateCommand _setCustomCellSizeCommand;
        public DelegateCommand SetCustomCellSizeCommand => _setCustomCellSizeCommand
            ?? (_setCustomCellSizeCommand = new DelegateCommand(OnSetCustomCellSize));

        private DelegateCommand _resetStatusFilterCommand;
        public DelegateCommand ResetStatusFilterCommand => _resetStatusFilterCommand
            ?? (_resetStatusFilterCommand = new DelegateCommand(OnResetStatusFilter));

        private void OnResetStatusFilter()
        {
            // OnDialogOpened builds StatusList with "all" as its first entry, so this shows every
            // table again, and the SelectedStatus setter reapplies the filter.
            if (StatusList != null && StatusList.Count > 0)
            {
                SelectedStatus = StatusList[0];
            }
        }

        DelegateCommand _closeDialogCommand;
        public DelegateCommand CloseDialogCommand => _closeDialogCommand
            ?? (_closeDialogCommand = new DelegateCommand(OnCloseDialog));

        private void OnCloseDialog()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        PauseSaleGroup _selectedPauseSaleGroups;

        /// <summary>
        /// Group chosen in the view. Null, or an _id of "all" or "create", means Contains applies
        /// no group restriction.
        /// </summary>
        public PauseSaleGroup SelectedPauseSaleGroup
        {
            get => _selectedPauseSaleGroups;
            set => SetProperty(ref _selectedPauseSaleGroups, value);
        }

        /// <summary>
        /// Events and tokens kept so that OnDialogClosed can unsubscribe exactly the handlers added
        /// in the constructor. Only the order-all pair or the summary pair is filled, depending on
        /// the mode chosen there.
        /// </summary>
        private MQTTOrderAllSentEvent _mqttOrderAllEvent;
        private MQTTReceiveOrderAllForChildSentEvent _mqttOrderAllForChildEvent;
        private MQTTSummaryByDeviceResponseEvent _summaryByDeviceResponseEvent;
        private MQTTSummaryRealtimeResponseEvent _summaryRealtimeResponseEvent;
        private SubscriptionToken _mqttOrderAllToken;
        private SubscriptionToken _mqttReceiveOrderAllForChildToken;
        private SubscriptionToken _summaryByDeviceResponseToken;
        private SubscriptionToken _summaryRealtimeResponseToken;
        private UpdateSubTablePauseSaleSentEvent _updateSubTablePauseSaleSentEvent;
        private SubscriptionToken _updateSubTablePauseSaleToken;

        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private readonly IShopsRepository _repository;
        public ICollectionView CollectionView;
        /// <summary>
        /// One-second clock that updates the displayed times; it is stopped in OnDialogClosed.
        /// </summary>
        private DispatcherTimer timerLastUpdate = null;
        /// <summary>
        /// Countdown timer for unanswered MQTT requests; it is created disabled and runs only
        /// between StartMQttimeout and StopMqttTimeout.
        /// </summary>
        private DispatcherTimer timeoutMqtt = null;
        /// <summary>
        /// Set by PublishPauseSaleAll so that the order-all event raised by this view's own publish
        /// is ignored once instead of reloading the grid.
        /// </summary>
        private bool isSkipAction { get; set; }

        public RestaurantDisplayViewModel(IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {
            _ea = ea;
            _dialogService = dialogService;
            _repository = repository;

            //List tables
            StatusList = new List<StringData>();
            PauseSaleList = new ObservableCollection<PauseSale>();
            ActionPauseSaleList = new ObservableCollection<PauseSale>();
            KitchenDisplayList = new List<KitchenDisplayData>();
            TitleTableList = new List<PauseSale>();

            // Parent mode of either MQTT option, or neither option enabled, means this device
            // holds the data, so it listens for order-all events and reloads locally. Any other
            // combination treats the device as a child that receives summaries. The test reads
            // Utility.Instance.SolveNorettings because the SolveNorettings property is not
            // assigned until OnDialogOpened.
            if ((Utility.Instance.SolveNorettings.isEnableMQTTPOSPOS && Utility.Instance.SolveNorettings.isMQTTPOSPOSParentMode) || (Utility.Instance.SolveNorettings.isEnableMQTTPrivate && Utility.Instance.SolveNorettings.isMQTTPrivateParentMode) || (!Utility.Instance.SolveNorettings.isEnableMQTTPrivate && !Utility.Instance.SolveNorettings.isEnableMQTTPOSPOS))
            {
                _mqttOrderAllEvent = _ea.GetEvent<MQTTOrderAllSentEvent>();
                _mqttOrderAllForChildEvent = _ea.GetEvent<MQTTReceiveOrderAllForChildSentEvent>();
                // PublisherThread delivery runs the handler on whatever thread publishes, so
                // OnUpdatePauseSaleAll moves onto the UI dispatcher itself.
                _mqttOrderAllToken = _mqttOrderAllEvent.Subscribe(OnUpdatePauseSaleAll, ThreadOption.PublisherThread);
                _mqttReceiveOrderAllForChildToken = _mqttOrderAllForChildEvent.Subscribe(OnUpdatePauseSaleAll, ThreadOption.PublisherThread);

            }
            else
            {
                _summaryByDeviceResponseEvent = _ea.GetEvent<MQTTSummaryByDeviceResponseEvent>();
                _summaryRealtimeResponseEvent = _ea.GetEvent<MQTTSummaryRealtimeResponseEvent>();
                // UIThread delivery lets these handlers set bound properties and rebuild the
                // collection view directly.
                _summaryByDeviceResponseToken = _summaryByDeviceResponseEvent.Subscribe(OnSummaryByDeviceResponse, ThreadOption.UIThread);
                _summaryRealtimeResponseToken = _summaryRealtimeResponseEvent.Subscribe(OnSummaryByRealtimeResponse, ThreadOption.UIThread);

            }
            _updateSubTablePauseSaleSentEvent = _ea.GetEvent<UpdateSubTablePauseSaleSentEvent>();
            // The sub-table update is subscribed in every mode and released unconditionally in
            // OnDialogClosed.
            _updateSubTablePauseSaleToken = _updateSubTablePauseSaleSentEvent.Subscribe(OnUpdateSubTablePauseSale, ThreadOption.PublisherThread);
            // Both timers bind to Dispatcher.CurrentDispatcher, so their ticks run on the thread
            // that constructs this view model.
            DispatcherTimerLastUpdate();
            DispatcherTimeoutMqtt();
        }
        /// <summary>
        /// Copies the published sub-table string onto the selected sale; the update is dropped when
        /// no sale is selected.
        /// </summary>
        private void OnUpdateSubTablePauseSale(string value)
        {
            if (SelectedPauseSale == null)
            {
                return;
            }
            SelectedPauseSale.sub_table_list = value;
        }

        /// <summary>
        /// Grows the width by one per call and stops at 400: at 399 it becomes 400, and further
        /// calls do nothing. Each accepted step is saved at once.
        /// </summary>
        private void OnIncreaseCellWidth()
        {
            if (CellWidth < 400)
            {
                CellWidth += 1;
                SaveCellSizeSetting();
            }
        }

        /// <summary>
        /// Shrinks the width by one per call and stops at 50; each accepted step is saved at once.
        /// </summary>
        private void OnDecreaseCellWidth()
        {
            if (CellWidth > 50)
            {
                CellWidth -= 1;
                SaveCellSizeSetting();
            }
        }

        /// <summary>
        /// Grows the height by one per call and stops at 250; each accepted step is saved at once.
        /// </summary>
        private void OnIncreaseCellHeight()
        {
            if (CellHeight < 250)
            {
                CellHeight += 1;
                SaveCellSizeSetting();
            }
        }

        /// <summary>
        /// Shrinks the height by one per call and stops at 50; each accepted step is saved at once.
        /// </summary>
        private void OnDecreaseCellHeight()
        {
            if (CellHeight > 50)
            {
                CellHeight -= 1;
                SaveCellSizeSetting();
            }
        }

        /// <summary>
        /// Asks for a size written as WIDTHxHEIGHT, prefilled with the current value such as
        /// "250x150". The size is applied only on OK and only when the text parses as a pair.
        /// </summary>
        private void OnSetCustomCellSize()
        {
            string currentSize = $"{CellWidth}x{CellHeight}";
            var param = new DialogParameters
            {
                { "Title", "CustomSize".Translate() },
                { "InputText", currentSize },
                { "OKButtonText", "DialogOkBtn".Translate() },
                { "CancelButtonText", "DialogCancelBtn".Translate() }
            };

            _dialogService.ShowDialogSafe("SimpleTextInputDialogView", param, (result) =>
            {
                if (result.Result == ButtonResult.OK)
                {
                    string inputText = result.Parameters.GetValue<string>("InputText");
                    if (!string.IsNullOrWhiteSpace(inputText))
                    {
                        // Lowercasing accepts an upper-case X. An input such as "300 X 120" splits
                        // into two parts that Trim turns into 300 and 120, while text with no
                        // separator or with extra separators is ignored.
                        var parts = inputText.ToLower().Split('x');
                        if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out int width) && int.TryParse(parts[1].Trim(), out int height))
                        {
                            // Validate range
                            width = Math.Max(50, Math.Min(400, width));
                            // Out-of-range values are clamped, not rejected: "500x20" becomes
                            // width 400 and height 50.
                            height = Math.Max(50, Math.Min(250, height));
                            CellWidth = width;
                            CellHeight = height;
                            SaveCellSizeSetting();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Runs as async void, so callers do not wait, and any failure, including the database
        /// write, is swallowed by the outer catch. The in-memory settings and the shared Utility
        /// copy are updated before the field is written.
        /// </summary>
        private async void SaveCellSizeSetting()
        {
            try
            {
                // Save as JSON in restLayoutSetting (merge with existing, don't overwrite column layouts etc.)
                TableLayoutSettings savedSetting = null;
                if (!string.IsNullOrWhiteSpace(SolveNorettings.restLayoutSetting))
                {
                    // Unreadable JSON is replaced by a new settings object, which drops whatever
                    // the old text held.
                    try { savedSetting = JsonConvert.DeserializeObject<TableLayoutSettings>(SolveNorettings.restLayoutSetting); } catch { savedSetting = null; }
                }
                if (savedSetting == null)
                {
                    savedSetting = new TableLayoutSettings();
                }
                // Only the two size fields change; the other layout fields of the deserialized
                // object are serialized back with their existing values.
                savedSetting.custTableWidth = CellWidth;
                savedSetting.custTableHeight = CellHeight;
                SolveNorettings.restLayoutSetting = JsonConvert.SerializeObject(savedSetting);
                // Later readers of Utility.Instance.SolveNorettings see the new layout without
                // reloading it.
                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateField("restLayoutSetting", SolveNorettings.restLayoutSetting);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Restores the cell size from restLayoutSetting. Each dimension falls back to its default
        /// on its own when the saved value is zero or negative, so width 300 with height 0 gives
        /// 300x150. Missing, empty or unparseable JSON gives 250x150, and loaded values are not
        /// clamped to the command ranges.
        /// </summary>
        private void LoadCellSizeSettings()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(SolveNorettings.restLayoutSetting))
                {
                    var savedSetting = JsonConvert.DeserializeObject<TableLayoutSettings>(SolveNorettings.restLayoutSetting);
                    if (savedSetting != null)
                    {
                        CellWidth = savedSetting.custTableWidth > 0 ? savedSetting.custTableWidth : 250;
                        CellHeight = savedSetting.custTableHeight > 0 ? savedSetting.custTableHeight : 150;
                        return;
                    }
                }
            }
            catch { }
            CellWidth = 250;
            CellHeight = 150;
        }

        /// <summary>
        /// Handles the reply to an order request. It stops the timeout, turns the first lite record
        /// into a full sale using the staff, member, product and topping lists from the dialog
        /// parameters, and swaps that sale into the grid in place of the entry with the same table
        /// number.
        /// </summary>
        private void OnGetOrderResponse(InfoResponseMQTTList<PauseSaleMQTT> response)
        {
            try
            {
                StopMqttTimeout();
                // An empty reply only ends the loading state; the grid is left unchanged.
                if (response.data.Count == 0)
                {
                    HideLoading();
                    return;
                }
                var data = response.data[0];
                var info = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(response));
                var (newPauseSale, OrderLiteList) = Utility.Instance.ConvertPauseSaleLiteToPauseSale(data, StaffList, MemberList, BaseProductList, ToppingList);
                if (newPauseSale == null)
                {
                    HideLoading();
                    return;
                }
                SelectedPauseSale = newPauseSale;
                // Group and group_string come from the table layout, not from the reply, so they
                // are copied from the current entry before it is replaced. A table number not
                // found in the list leaves the list unchanged.
                var index = PauseSaleList.ToList().FindIndex(item => item.table_no == newPauseSale.table_no);
                if (index > -1)
                {
                    // A cloned list is edited and wrapped in a new collection so that the binding
                    // sees a whole new list.
                    List<PauseSale> group = PauseSaleList.ToList().Clone();
                    PauseSale actionPauseSale = PauseSaleList[index].Clone();
                    newPauseSale.group = actionPauseSale.group;
                    newPauseSale.group_string = actionPauseSale.group_string;
                    group[index] = newPauseSale;
                    PauseSaleList = new ObservableCollection<PauseSale>(group);
                }
                // After an Add, a second request is published on "<table_no>/update/order/request"
                // with the stored body; table 7 gives "7/update/order/request". ActionType is
                // reset to None first, so the reply to that request takes the else branch and ends
                // loading.
                if (PauseSaleAdd != null && ActionType == ActionPauseSaleType.Add)
                {
                    ActionType = ActionPauseSaleType.None;
                    LastTopic = $"{newPauseSale.table_no}/update/order/request";
                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(LastDataForMQTT);
                    StartMQttimeout(TIMEOUT_SECONDS);
                }
                else
                {
                    LastTopic = "";
                    LastDataForMQTT = null;
                    HideLoading();
                }
            }
            catch (Exception e)
            {
                HideLoading();
            }
        }


        /// <summary>
        /// Handles the reply to the child's summary/request. Clearing LastTopic and LastDataForMQTT
        /// before rendering marks the request done. The summary items are turned into PauseSale
        /// objects by a serialize and deserialize round trip, which copies fields whose JSON names
        /// match.
        /// </summary>
        private void OnSummaryByDeviceResponse(InfoResponseMQTTList<PauseSaleForSummaryTopic> response)
        {
            try
            {
                StopMqttTimeout();
                LastTopic = "";
                LastDataForMQTT = null;

                var pauseSaleList = Utility.Instance.DeserializeObjectList<PauseSale>(Utility.Instance.SerializeObject(response.data));
                MapingRenderPauseSaleList(pauseSaleList);
                HideLoading();
            }
            catch (Exception e)
            {
                HideLoading();
            }
        }

        /// <summary>
        /// Handles summaries pushed to a child without a request. The grid is re-rendered, but the
        /// timeout, the pending topic and the loading flag are left alone, so an outstanding
        /// request keeps waiting. Errors are swallowed.
        /// </summary>
        private void OnSummaryByRealtimeResponse(InfoResponseMQTTList<PauseSaleForSummaryTopic> response)
        {
            try
            {


                var pauseSaleList = Utility.Instance.DeserializeObjectList<PauseSale>(Utility.Instance.SerializeObject(response.data));
                MapingRenderPauseSaleList(pauseSaleList);

            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// Standalone mode: neither MQTT option is enabled.
        /// </summary>
        public bool isEnableNormalMode()
        {
            return !SolveNorettings.isEnableMQTTPrivate && !SolveNorettings.isEnableMQTTPOSPOS;
        }

        /// <summary>
        /// Parent mode of the first MQTT option: that option is enabled and its parent flag is set.
        /// </summary>
        public bool isOBLAREXParentMode()
        {
            return SolveNorettings.isEnableMQTTPOSPOS && SolveNorettings.isMQTTPOSPOSParentMode;
        }
        /// <summary>
        /// Parent mode of the private MQTT option: that option is enabled and its parent flag is
        /// set.
        /// </summary>
        public bool isPrivateParentMode()
        {
            return SolveNorettings.isEnableMQTTPrivate && SolveNorettings.isMQTTPrivateParentMode;
        }

        /// <summary>
        /// Child mode of the first MQTT option: that option is enabled and its child flag is set.
        /// </summary>
        private bool isOBLAREXChildMode()
        {
            return SolveNorettings.isEnableMQTTPOSPOS && SolveNorettings.isMQTTPOSPOSChildMode;
        }

        /// <summary>
        /// Child mode of the private MQTT option: that option is enabled and its child flag is set.
        /// </summary>
        private bool isPrivateChildMode()
        {
            return SolveNorettings.isEnableMQTTPrivate && SolveNorettings.isMQTTPrivateChildMode;
        }

        private void DispatcherTimerLastUpdate()
        {
            // One-second clock at background priority, enabled immediately; it runs until
            // OnDialogClosed stops it.
            timerLastUpdate = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0), DispatcherPriority.Background, LastUpdate_Tick, Dispatcher.CurrentDispatcher);
            timerLastUpdate.IsEnabled = true;
        }

        private void LastUpdate_Tick(object sender, EventArgs e)
        {
            // Uses the current culture, so the display follows the machine's calendar settings.
            LastUpdateText = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

            // Forcing en-US keeps the QR timestamp in the Gregorian calendar whatever the machine
            // culture is; a Thai culture would otherwise print a Buddhist-era year.
            QRCodeDateTime =
            DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"));

            // With a default buffet limit of 90 minutes and a current time of 12:00, the end of
            // service reads 13:30. With no limit the previous value is kept.
            if (SolveNorettings.DefaultBuffetTimeLimit > 0)
            {
                BuffetEndServiceDateTime =
            DateTime.Now.AddMinutes(SolveNorettings.DefaultBuffetTimeLimit).ToString("dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"));
            }

            CurrentTime = DateTime.Now;

            // Refreshing at second 0 re-runs the filter once a minute, so buffet tables move
            // between the time-based filters as time passes without new data.
            if (CurrentTime.Second == 0 && PauseSaleListCollectionView != null)
            {
                PauseSaleListCollectionView.Refresh();
            }
        }

        /// <summary>
        /// Arms the countdown. With seconds = 5 the ticks count 5 down to 0, and the sixth tick
        /// reports the timeout.
        /// </summary>
        public void StartMQttimeout(int seconds)
        {
            remainingMqttTimeout = seconds;
            timeoutMqtt.Start();
        }
        public void StopMqttTimeout()
        {
            timeoutMqtt.Stop();
            remainingMqttTimeout = 0;
        }
        /// <summary>
        /// Same one-second interval as the clock but created disabled; only StartMQttimeout enables
        /// it.
        /// </summary>
        private void DispatcherTimeoutMqtt()
        {
            timeoutMqtt = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0), DispatcherPriority.Background, TimeoutMqtt_Tick, Dispatcher.CurrentDispatcher);
            timeoutMqtt.IsEnabled = false;
        }
        /// <summary>
        /// Counts down the pending request. When it runs out, the timer stops, loading ends, and
        /// the user is told that the connection to the main machine failed.
        /// </summary>
        private async void TimeoutMqtt_Tick(object sender, EventArgs e)
        {
            if (remainingMqttTimeout > 0)
            {
                remainingMqttTimeout--;
            }
            else
            {
                StopMqttTimeout();
                HideLoading();
                try
                {
                    // Builds a diagnostic text from the topic, device name and shop name. It is
                    // sent only in debug mode, and any failure while building or sending it is
                    // swallowed.
                    string body1 = "Topic: " + LastTopic + ", Name: " + SolveNorettings.DeviceName + ", การเชื่อมต่อกับเครื่องหลักมีปัญหา";
                    string teleOutput1 = string.Format("{0}", $"{body1}\nร้าน {ShopSetting.name}\nจาก OBLAREX-Windows v{Utility.Instance.Version}");
                    if (Utility.Instance.isDebugMode)
                    {
                        Utility.Instance.NotifyTelegramCodeMobiles(teleOutput1, TelegramChannel.OBLAREX_RESTAURANT, "");
                    }
                }
                catch (Exception) { }
                // A failed summary/request leaves the grid with nothing to show, so the user gets
                // an alert and the dialog closes. For other requests a confirm dialog lets the
                // user resend.
                if (LastTopic.Contains("summary/request"))
                {
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "การเชื่อมต่อกับเครื่องหลักมีปัญหา, กรุณาทำรายการใหม่อีกครั้ง", "", RESTAURANT_DIALOG_HOST);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                }
                else
                {
                    Utility.Instance.ShowConfirmDialog("DialogConfirmErrorCommonTitle".Translate(), "การเชื่อมต่อกับเครื่องหลักมีปัญหา, กรุณาทำรายการใหม่อีกครั้ง", "ส่งอีกครั้ง", "ยกเลิก", RESTAURANT_DIALOG_HOST, (result) =>
                    {
                        // Resend publishes the same stored body again and restarts the full
                        // countdown.
                        if (result)
                        {
                            ShowLoading();
                            _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(LastDataForMQTT);
                            StartMQttimeout(TIMEOUT_SECONDS);
                        }
                    });
                }

            }
        }

        private void OnUpdatePauseSaleAll(InfoResponseMQTTList<PauseSale> obj)
        {
            // Invoke is synchronous, so the publishing thread waits while the flag is checked and
            // the reload is started on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                //skip action after published
                if (isSkipAction)
                {
                    isSkipAction = false;
                    return;
                }
                GetPauseSaleAll();
                isSkipAction = false;
            });
        }
        /// <summary>
        /// Wraps one sale, converted to its lite form with StaffData, in a request envelope. The
        /// envelope carries a fresh ticket id and transaction id, the device and database names,
        /// and the from and to lists as given.
        /// </summary>
        private InfoResponseMQTTList<PauseSaleMQTT> GetPauseSaleDataForMQTT(string topic, PauseSale pauseSale, List<int> from, List<int> to)
        {
            string ticketId = Utility.Instance.GetTicketID();
            var data = Utility.Instance.ConvertPauseSaleToPauseSaleLite(pauseSale, StaffData);

            var request = new InfoResponseMQTTList<PauseSaleMQTT>
            {
                topic = topic,
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                ticket_id = ticketId,
                transaction_id = Utility.Instance.GetTransactionID(),
                data = new List<PauseSaleMQTT>() { data },
                from = from,
                to = to,
                dbname = SolveNorettings.DBName
            };

            return request;
        }

        /// <summary>
        /// Formats the end of a table's buffet time. For example, createAt 10:00 with a 90-minute
        /// limit gives "11:30" if that is today, while an end time on another day gives a form like
        /// "01/02 00:30".
        /// </summary>
        private string getHHmmLimitTime(PauseSale pauseSale)
        {
            // An empty createAt returns an empty string before DateTime.Parse is reached.
            if (string.IsNullOrEmpty(pauseSale.createAt)) return "";
            var time = DateTime.Parse(pauseSale.createAt.ToString());
            var date = time.AddMinutes(pauseSale.buffetTableTimeLimit);
            if (DateTime.Now.Date == date.Date)
            {
                return date.ToString("HH:mm");
            }
            else
            {
                return date.ToString("dd/MM HH:mm");
            }
        }

        /// <summary>
        /// Opens the printer list in ticket mode for the selected sale so a message can be sent to
        /// the kitchen printer; it does nothing when no sale is selected.
        /// </summary>
        private void OnMessageTicket()
        {
            if (SelectedPauseSale == null)
            {
                return;
            }
            var actualStaff = Utility.Instance.DeserializeObject<Staff>(SelectedPauseSale.actual_staff_detail);
            var staff = Utility.Instance.DeserializeObject<Staff>(SelectedPauseSale.staff);
            // The actual staff detail takes precedence over the recorded staff when it
            // deserializes to a value.
            var PauseSaleStaff = actualStaff ?? staff;

            var param = new DialogParameters();
            param.Add("IsTicket", true);
            param.Add("Title", "ส่งข้อความเข้าเครื่องพิมพ์ห้องครัว v" + Utility.Instance.Version);
            param.Add("SelectedPauseSale", SelectedPauseSale);
            param.Add("PauseSaleStaff", PauseSaleStaff);

            _dialogService.ShowDialogSafe("PrinterListView", param, r =>
            {
            });
        }

        /// <summary>
        /// Tests one sale against a status value from StatusList. The alert-based statuses match
        /// when the sale's alert list contains the corresponding ActionKitchenType value.
        /// </summary>
        private bool FindStatus(PauseSale pauseSale, string status)
        {
            switch (status)
            {
                case "all":
                    return true;
                // Empty requires both amount and customer_amount to be zero, while in_use looks
                // only at amount, so a table with customers but a zero amount matches neither.
                case "empty":
                    return pauseSale.amount == 0 && pauseSale.customer_amount == 0;
                case "in_use":
                    return pauseSale.amount > 0;
                case "wait_payment":
                    return pauseSale.alert.Any(item => item.Equals(ActionKitchenType.WaitPayment.Value));
                case "check_bill":
                    return pauseSale.alert.Any(item => item.Equals(ActionKitchenType.CheckBill.Value));
                case "action":
                    return pauseSale.alert.Any(item => item.Equals(ActionKitchenType.Action.Value));
                case "issue":
                    return pauseSale.alert.Any(item => item.Equals(ActionKitchenType.Issue.Value));
                case "cooking":
                    return pauseSale.alert.Any(item => item.Equals(ActionKitchenType.Cooking.Value));
                case "priority":
                    return pauseSale.alert.Any(item => item.Equals(ActionKitchenType.Priority.Value));
                case "buffet_almost_time_exceed":
                    return isBuffetAlmostExceed(pauseSale);
                case "buffet_time_exceed":
                    return isBuffetExceed(pauseSale);
                // Unknown status values match no table.
                default:
                    return false;
            }
        }

        /// <summary>
        /// True inside the warning window just before the limit. With a 90-minute limit and
        /// BuffetWarningTimeEnd 15, it holds from just after 75 minutes up to 90. Past 90 minutes
        /// isBuffetExceed takes over and this returns false. Tables without a limit, or with
        /// neither amount nor customers, never match.
        /// </summary>
        private bool isBuffetAlmostExceed(PauseSale pauseSale)
        {
            if (pauseSale.buffetTableTimeLimit <= 0 || isBuffetExceed(pauseSale))
            {
                return false;
            }
            if (pauseSale.amount == 0 && pauseSale.customer_amount == 0)
            {
                return false;
            }
            var createAt = DateTime.Parse(pauseSale.createAt);
            var currentTime = DateTime.Now;
            var minutes = (currentTime - createAt).TotalMinutes;
            return minutes > pauseSale.buffetTableTimeLimit - SolveNorettings.BuffetWarningTimeEnd;
        }

        /// <summary>
        /// True once more than buffetTableTimeLimit minutes have passed since createAt. Exactly 90
        /// minutes on a 90-minute limit is not yet exceeded.
        /// </summary>
        private bool isBuffetExceed(PauseSale pauseSale)
        {
            if (pauseSale.buffetTableTimeLimit <= 0)
            {
                return false;
            }
            if (pauseSale.amount == 0 && pauseSale.customer_amount == 0)
            {
                return false;
            }
            var createAt = DateTime.Parse(pauseSale.createAt);
            var currentTime = DateTime.Now;
            var minutes = (currentTime - createAt).TotalMinutes;
            return minutes > pauseSale.buffetTableTimeLimit;
        }
        /// <summary>
        /// Filter predicate for PauseSaleListCollectionView, combining the selected group with the
        /// selected status.
        /// </summary>
        private bool Contains(object e)
        {
            PauseSale item = e as PauseSale;
            // No group, the "all" group or the "create" entry means the group is ignored and only
            // the status decides.
            if (SelectedPauseSaleGroup == null || (SelectedPauseSaleGroup != null && SelectedPauseSaleGroup._id.Equals("all")) || SelectedPauseSaleGroup._id.Equals("create"))
            {
                if (SelectedStatus.value.Equals("all"))
                {
                    return true;
                }
                return FindStatus(item, SelectedStatus.value);
            }
            // While managing groups, tables without a group stay visible next to the selected
            // group's tables so that they can be assigned, and the status filter is ignored.
            if (ActionType == ActionPauseSaleType.ManageGroup)
            {
                return item.group == null || item.group._id.Equals(SelectedPauseSaleGroup._id);
            }
            else
            {
                // Otherwise a table must belong to the selected group and also match the selected
                // status.
                return item.group != null && item.group._id.Equals(SelectedPauseSaleGroup._id) && FindStatus(item, SelectedStatus.value);
            }
        }


        /// <summary>
        /// Publishes the full table list as an order-all message carrying a fresh ticket id.
        /// </summary>
        private void PublishPauseSaleAll(List<PauseSale> pauseSales)
        {
            // Delivery to OnUpdatePauseSaleAll is synchronous on the publisher thread, so the flag
            // must be set before Publish for this view to skip its own echo.
            isSkipAction = true;
            string ticketId = Utility.Instance.GetTicketID();
            var info = new InfoResponseMQTTList<PauseSale>
            {
                _id = "",
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                data = pauseSales,
                dbname = SolveNorettings.DBName,
                message = "",
                ticket_id = ticketId
            };
            // _mqttOrderAllEvent is obtained only in parent or standalone mode, so this call
            // belongs to those modes.
            _mqttOrderAllEvent.Publish(info);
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
        /// Runs as async void: it reads all open sales through PauseSaleHelper and renders them.
        /// Loading is cleared on both success and failure.
        /// </summary>
        private async void GetPauseSaleAll()
        {
            try
            {
                ShowLoading();
                var pauseSales = await PauseSaleHelper.Instance.GetAll();
                MapingRenderPauseSaleList(pauseSales);
                HideLoading();
            }
            catch (Exception e)
            {
                HideLoading();
                // A failed load leaves the current grid as it was.
                await Task.Delay(300);
            }
        }

        /// <summary>
        /// Builds exactly AmountTable entries numbered 1 to N. With AmountTable 3 and a single sale
        /// for table 2, the result is table 2's sale with its layout group plus empty placeholders
        /// for tables 1 and 3.
        /// </summary>
        private void MapingRenderPauseSaleList(List<PauseSale> pauseSales)
        {
            var amountTable = SolveNorettings.AmountTable;

            var newPauseSales = new List<PauseSale>();
            for (var i = 0; i < amountTable; i++)
            {
                var index = pauseSales.FindIndex(item => item.table_no == i + 1);
                var indexTitle = TitleTableList.FindIndex(item => item.table_no == i + 1);

                // A sale is kept only when its table also has a layout entry, and it takes its
                // group from that entry.
                if (index > -1 && indexTitle > -1)
                {
                    var item = pauseSales[index];
                    item.group = TitleTableList[indexTitle].group;
                    newPauseSales.Add(item);
                }
                else
                {
                    var tableNo = i + 1;
                    var data = TitleTableList.Where(it => it.table_no == tableNo).FirstOrDefault();
                    // A placeholder takes its name from the layout, or the table number as text
                    // when no entry matches, so table 5 is shown as "5".
                    var table_name = data?.name ?? tableNo.ToString();
                    // When no layout entry matches, the group is taken from TitleTableList by
                    // position i, so that list needs more than i entries on this path.
                    var group = data?.group ?? TitleTableList[i].group;
                    var name_length = Utility.Instance.GetTitleTableNameLength(table_name);
                    var newItem = new PauseSale
                    {
                        table_no = i + 1,
                        name = table_name,
                        title = table_name,
                        name_length = name_length,
                        group = group
                    };
                    newPauseSales.Add(newItem);
                }
            }

            // The shared flag is only ever switched on here; once any table with a buffet limit
            // has been seen, the check is skipped on later renders.
            if (!Utility.Instance.foundTableHasTimeLimit)
            {
                if (FoundTableHasTimeLimit(newPauseSales))
                {
                    Utility.Instance.foundTableHasTimeLimit = true;
                }
            }

            PauseSaleList = new ObservableCollection<PauseSale>(newPauseSales);
            // A new collection has its own default view, so the view and its filter are reassigned
            // on each render.
            PauseSaleListCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(PauseSaleList);
            PauseSaleListCollectionView.Filter = Contains;
        }

        private bool FoundTableHasTimeLimit(List<PauseSale> pauseSales)
        {
            foreach (var item in pauseSales)
            {
                if (item.buffetTableTimeLimit > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records a navigation event for this view in App Center analytics.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("RestaurantView", new Dictionary<string, string>
                {
                    { "EventAction", "Navigate" }
                });
        }

        public event Action<IDialogResult> RequestClose;
        /// <summary>
        /// The dialog can always be closed.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }
        /// <summary>
        /// Releases the subscriptions the constructor made, using the same mode tests. These test
        /// the SolveNorettings property that OnDialogOpened copied from Utility.Instance.
        /// </summary>
        public void OnDialogClosed()
        {
            if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
            {
                _mqttOrderAllEvent.Unsubscribe(_mqttOrderAllToken);
                _mqttOrderAllForChildEvent.Unsubscribe(_mqttReceiveOrderAllForChildToken);
            }
            else if (isOBLAREXChildMode() || isPrivateChildMode())
            {
                // In child mode any pending request is abandoned: the countdown stops and the
                // stored topic, body and selections are cleared.
                StopMqttTimeout();
                LastTopic = "";
                LastDataForMQTT = null;
                LastDataForPrint = null;
                LastSelectedPauseSale = null;
                _summaryByDeviceResponseEvent.Unsubscribe(_summaryByDeviceResponseToken);
                _summaryRealtimeResponseEvent.Unsubscribe(_summaryRealtimeResponseToken);
            }
            _updateSubTablePauseSaleSentEvent.Unsubscribe(_updateSubTablePauseSaleToken);
            timerLastUpdate?.Stop();
        }

        /// <summary>
        /// Loads the settings, the layout and the dialog parameters, builds the status filter list,
        /// then starts the mode-specific data load and the printer and cell size setup. Any failure
        /// ends the method in the catch, and the steps after the failing one are skipped.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            try
            {
                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }
                // Must run before the steps below that read SolveNorettings, including the mode
                // tests and LoadCellSizeSettings.
                SolveNorettings = Utility.Instance.SolveNorettings;
                KitchenDisplayList = await SQLiteHelper.Instance.GetKitchenDisplayLiteAllAsync();
                // The layout is loaded before any render because MapingRenderPauseSaleList takes
                // table names and groups from it.
                TitleTableList = await PauseSaleHelper.InstanceOBLAREX.GetAll();
                TemplatePauseSale = await SQLiteHelper.Instance.GetTemplatePauseSale();
                if (parameters.ContainsKey("ShopSetting"))
                {
                    ShopSetting = parameters.GetValue<Shop>("ShopSetting");
                }

                if (parameters.ContainsKey("isJustPaid"))
                {
                    isJustPaid = parameters.GetValue<bool>("isJustPaid");
                }

                // ShopSetting must be supplied as a parameter; otherwise reading its currency
                // throws, and the catch skips every later step.
                ShopCurrency = ShopSetting.currency;

                // Kitchen display mode is on whenever at least one kitchen display record is
                // stored.
                isKitchenDisplayMode = KitchenDisplayList.Count > 0;
                LastUpdateText = DateTime.Now.ToString("HH:mm:ss");

                if (parameters.ContainsKey("PauseSale"))
                {
                    PauseSaleAdd = parameters.GetValue<PauseSale>("PauseSale");
                }
                if (parameters.ContainsKey("StaffList"))
                {
                    StaffList = parameters.GetValue<List<Staff>>("StaffList");
                }

                if (parameters.ContainsKey("MemberList"))
                {
                    MemberList = parameters.GetValue<List<Member>>("MemberList");
                }
                if (parameters.ContainsKey("BaseProductList"))
                {
                    BaseProductList = parameters.GetValue<List<Product>>("BaseProductList");
                }
                if (parameters.ContainsKey("ToppingList"))
                {
                    ToppingList = parameters.GetValue<List<ProductTopping>>("ToppingList");
                }

                if (parameters.ContainsKey("Staff"))
                {
                    StaffData = parameters.GetValue<Staff>("Staff");
                }

                if (parameters.ContainsKey("SelectedActualStaff"))
                {
                    SelectedActualStaff = parameters.GetValue<Staff>("SelectedActualStaff");
                }

                Permission = PermissionHelper.Instance.permission;
                if (parameters.ContainsKey("RawSummaryReceipt"))
                {
                    RawSummaryReceipt = parameters.GetValue<RawSummaryReceipt>("RawSummaryReceipt");
                }
                // With no default buffet limit the two buffet statuses are left out. Otherwise
                // they are added, and the almost-exceeded label gets the warning window appended;
                // BuffetWarningTimeEnd 15 adds the translated words for "in 15 minutes".
                if (SolveNorettings.DefaultBuffetTimeLimit == 0)
                {
                    StatusList = new List<StringData> {
                    new StringData
                    {
                        name = "All".Translate(),
                        value = "all"
                    }, new StringData
                    {
                        name = "TableUnUse".Translate(),
                        value = "empty"
                    }, new StringData
                    {
                        name = "HavingCustomers".Translate(),
                        value = "in_use"
                    }, new StringData
                    {
                        name = "WaitingForPayment".Translate(),
                        value = "wait_payment"
                    },
                     new StringData
                    {
                        name = "ReportProblem".Translate(),
                        value = "issue"
                    },
                     new StringData
                    {
                        name = "RestaurantCooking".Translate(),
                        value = "cooking"
                    },
                     new StringData
                    {
                        name = "RestaurantPriority".Translate(),
                        value = "priority"
                    }
                };
                }
                else
                {
                    var timeWarning = SolveNorettings.BuffetWarningTimeEnd == 0 ? "" : $" {"In".Translate()} {SolveNorettings.BuffetWarningTimeEnd.ToString()} {"Minutes".Translate()}";
                    StatusList = new List<StringData> {
                    new StringData
                    {
                        name = "All".Translate(),
                        value = "all"
                    }, new StringData
                    {
                        name = "TableUnUse".Translate(),
                        value = "empty"
                    }, new StringData
                    {
                        name = "HavingCustomers".Translate(),
                        value = "in_use"
                    }, new StringData
                    {
                        name = "WaitingForPayment".Translate(),
                        value = "wait_payment"
                    },
                    new StringData
                    {
                        name = "ReportProblem".Translate(),
                        value = "issue"
                    },
                     new StringData
                    {
                        name = "RestaurantCooking".Translate(),
                        value = "cooking"
                    },
                     new StringData
                    {
                        name = "RestaurantPriority".Translate(),
                        value = "priority"
                    },
                     new StringData
                    {
                        name = "BuffetAlmostExceedTime".Translate()+timeWarning,
                        value = "buffet_almost_time_exceed"
                    },
                     new StringData
                    {
                        name = "BuffetExceedTime".Translate(),
                        value = "buffet_time_exceed"
                    }
                };
                }
                // Check-bill and action statuses are offered only when the first MQTT option is
                // enabled, appended after the others.
                if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    StatusList.Add(new StringData
                    {
                        name = "WaitingForCheckBill".Translate(),
                        value = "check_bill"
                    });
                    StatusList.Add(new StringData
                    {
                        name = "RestaurantAction".Translate(),
                        value = "action"
                    });
                }
                // Selecting the first entry, "all", before any render lets Contains read
                // SelectedStatus.value safely.
                SelectedStatus = StatusList[0];


                // Data is loaded only when an ActionType parameter is given. Parent and standalone
                // modes read locally, while child modes ask the parent for a summary and wait
                // under the countdown.
                if (parameters.ContainsKey("ActionType"))
                {
                    ActionType = parameters.GetValue<ActionPauseSaleType>("ActionType");
                    if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                    {
                        GetPauseSaleAll();
                    }
                    else if (isOBLAREXChildMode() || isPrivateChildMode())
                    {
                        ShowLoading();
                        // Set before publishing so that the timeout path recognises a summary
                        // request and closes the dialog when no reply arrives.
                        LastTopic = "summary/request";
                        var request = new MQTTClientRequest
                        {
                            topic = LastTopic,
                            dbname = SolveNorettings.DBName,
                            version = Utility.Instance.Version,
                            platform = "windows"
                        };
                        _ea.GetEvent<MQTTClientRequestSentEvent>().Publish(request);
                        StartMQttimeout(TIMEOUT_SECONDS);
                    }

                }

                EMenuQRCodeType = SolveNorettings.EMenuQRCodeType;
                var printers = await SQLiteHelper.Instance.GetPrinterAllAsync();
                // The first printer that is both enabled and default is used. Without one, a new
                // Printer supplies the footer spacing and printer type defaults.
                var printer = printers.Where(printer => printer.isEnablePrinter && printer.isDefault).FirstOrDefault();
                SelectedPrinter = printer != null ? printer : new Model.Printer();
                WhiteSpaceFooterReceipt = SelectedPrinter.WhiteSpaceFooterReceipt;
                PrinterType = SelectedPrinter.PrinterType;

                // Runs after SolveNorettings is set, since the saved cell size is read from it.
                LoadCellSizeSettings();
                CheckPackage();
                SendTrackNavigateAnlytics();
            }
            catch (Exception e)
            {
                // Failures during opening are swallowed after a short pause.
                await Task.Delay(300);
            }

        }

        /// <summary>
        /// Waits five seconds after opening and then reads the package flag on a background task.
        /// If the e-menu feature is not enabled, an upgrade alert is shown on the UI thread through
        /// the dispatcher. Errors are swallowed.
        /// </summary>
        private async void CheckPackage()
        {
            try
            {
                await Task.Delay(5000);
                await Task.Run(() =>
                {
                    if (!Utility.Instance.ShopPackageInfo.e_menu_enable)
                    {
                        Application.Current.Dispatcher.Invoke(async () =>
                        {
                            await Utility.Instance.ShowAlertDialogAsync("UpgradePackage".Translate() ?? "", "DialogPleaseUpdatePackage".Translate() ?? "", "", RESTAURANT_DIALOG_HOST);
                        });
                    }
                });
            }
            catch (Exception) { }
        }
    }
}
