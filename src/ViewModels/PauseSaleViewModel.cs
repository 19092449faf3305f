/*
 * Backs a dialog that lists PauseSale records and lets the user resume one, print it for the
 * cashier or the kitchen, or delete it. Behaviour splits on the MQTT settings. In parent or normal
 * mode the list comes from local storage through PauseSaleHelper and every action runs locally. In
 * child mode each action publishes a request through the event aggregator and waits for a reply
 * event. Pending child requests keep their topic in LastTopic (and, for deletes, their body in
 * LastDataForMQTT) and start a one-second DispatcherTimer countdown that reply handlers stop; if
 * it runs out, the tick handler alerts, closes or offers a resend based on that topic.
 * OnDialogOpened must run before any handler that reads SolveNorettings.
 */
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
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Analytics = Microsoft.AppCenter.Analytics.Analytics;
using Logger = Serilog.Core.Logger;
using MethodBase = System.Reflection.MethodBase;
using Log = Serilog.Log;
using System.Windows.Threading;
using Newtonsoft.Json;
using Serilog;
using Serilog.Exceptions;
using Serilog.Formatting.Json;


namespace solbeto.ViewModels
{
    public class PauseSaleViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Dialog host in which every alert, confirm and delete dialog raised by this class is
        /// shown.
        /// </summary>
        private const string PAUSE_SALE_DIALOG_HOST = "PauseSaleDialogHost";
        /// <summary>
        /// Default title; replaced only when the dialog parameters carry a "Title" entry.
        /// </summary>
        private string _title = "พักการขาย";
        private int _widthModal;
        private bool _isLoading;
        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private readonly IShopsRepository _repository;
        private readonly RealmManager _realmManager;
        /// <summary>
        /// Starts as an empty list, so BaseProductList is non-null even when no "BaseProductList"
        /// parameter is passed.
        /// </summary>
        private List<Product> _baseProductList = new List<Product>();
        private ListCollectionView _pauseSaleListCollectionView;
        private ObservableCollection<PauseSale> _pauseSaleList;
        private SolveNorettings _solveNorettings;

        /// <summary>
        /// Kitchen display entries loaded on open; a non-empty list makes a delete send a cancel
        /// alert to the kitchen before the order leaves the list.
        /// </summary>
        private List<KitchenDisplayData> _kitchenDisplayList;
        private RawSummaryReceipt _rawSummaryReceipt;
        private Model.Shop _shopSetting;

        private Staff _staffData;
        private List<Staff> _staffList;
        private List<Member> _memberList;
        private List<ProductTopping> _toppingList;
        private PermissionData _permission;

        /// <summary>
        /// Together with the next field, tracks a multi-invoice print: the success count comes from
        /// PrintInvoiceMultipleSuccessSentEvent and both reset to zero once it equals the max.
        /// </summary>
        private int _printInvoiceMultipleMaxCount;
        private int _printInvoiceMultipleSuccessCount;

        #region Command
        private DelegateCommand<PauseSale> _printInvoiceCommand;
        private DelegateCommand<PauseSale> _printOrderCommand;
        private DelegateCommand<PauseSale> _removeItemPauseSaleCommand;
        private DelegateCommand<PauseSale> _resumeSaleCommand;
        #endregion

        #region MQTT
        /// <summary>
        /// Events used in parent and normal mode: order-list broadcasts trigger a local reload, and
        /// print-progress events update the counters.
        /// </summary>
        private MQTTOrderAllSentEvent _mqttOrderAllEvent;
        private MQTTReceiveOrderAllForChildSentEvent _mqttOrderAllForChildEvent;
        private PrintInvoiceMultipleSuccessSentEvent _printInvoiceMultipleSuccessSentEvent;
        private SubscriptionToken _mqttOrderAllToken;
        private SubscriptionToken _mqttReceiveOrderAllForChildToken;
        private SubscriptionToken _printInvoiceMultipleSuccessToken;

        /// <summary>
        /// Events used in child mode: replies to the requests this dialog publishes. The tokens are
        /// kept so OnDialogClosed can unsubscribe each one.
        /// </summary>
        private MQTTGetOrderResponseEvent _getOrderResponseEvent;
        private MQTTSummaryByDeviceResponseEvent _summaryByDeviceResponseEvent;
        private MQTTSummaryRealtimeResponseEvent _summaryRealtimeResponseEvent;
        private MQTTClientRequestDoneEvent _clientRequestDoneEvent;
        private SubscriptionToken _getOrderResponseToken;
        private SubscriptionToken _summaryByDeviceResponseToken;
        private SubscriptionToken _summaryRealtimeResponseToken;
        private SubscriptionToken _clientRequestDoneToken;

        /// <summary>
        /// Countdown length given to StartMQttimeout for every child request in this class.
        /// </summary>
        private const int TIMEOUT_SECONDS = 5;
        /// <summary>
        /// Topic of the child request awaiting a reply. Reply handlers branch on it and the timeout
        /// picks its dialog from it; it is cleared once a reply settles the request.
        /// </summary>
        private string _lastTopic;
        /// <summary>
        /// Body of the last removal request, kept so the timeout's resend can republish it
        /// unchanged.
        /// </summary>
        private InfoResponseMQTTList<PauseSaleMQTT> _lastDataForMQTT;
        private PauseSale _lastSelectedPauseSale;
        /// <summary>
        /// One-second timer behind the countdown, built once in the constructor and started only
        /// through StartMQttimeout.
        /// </summary>
        private DispatcherTimer timeoutMqtt;
        #endregion

        /// <summary>
        /// _log writes plain text lines for normal flow; _logError below writes JSON entries for
        /// caught exceptions.
        /// </summary>
        private Logger _log;
        private Logger _logError;
        #region Property
        public int WidthModal
        {
            get { return _widthModal; }
            set { SetProperty(ref _widthModal, value); }
        }

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// True while a local load or a child request is in progress; only ShowLoading and
        /// HideLoading set it here.
        /// </summary>
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        /// <summary>
        /// View over PauseSaleList. It is replaced, never edited in place, each time the list is
        /// rebuilt.
        /// </summary>
        public ListCollectionView PauseSaleListCollectionView
        {
            get { return _pauseSaleListCollectionView; }
            set { SetProperty(ref _pauseSaleListCollectionView, value); }
        }

        public ObservableCollection<PauseSale> PauseSaleList
        {
            get { return _pauseSaleList; }
            set { SetProperty(ref _pauseSaleList, value); }
        }

        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        public List<KitchenDisplayData> KitchenDisplayList
        {
            get { return _kitchenDisplayList; }
            set { SetProperty(ref _kitchenDisplayList, value); }
        }

        public RawSummaryReceipt RawSummaryReceipt
        {
            get { return _rawSummaryReceipt; }
            set { SetProperty(ref _rawSummaryReceipt, value); }
        }

        public Model.Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        public Staff StaffData
        {
            get { return _staffData; }
            set { SetProperty(ref _staffData, value); }
        }

        public List<Staff> StaffList
        {
            get { return _staffList; }
            set { SetProperty(ref _staffList, value); }
        }

        public List<Member> MemberList
        {
            get { return _memberList; }
            set { SetProperty(ref _memberList, value); }
        }

        public List<Product> BaseProductList
        {
            get { return _baseProductList; }
            set { SetProperty(ref _baseProductList, value); }
        }

        public List<ProductTopping> ToppingList
        {
            get { return _toppingList; }
            set { SetProperty(ref _toppingList, value); }
        }

        public PermissionData Permission
        {
            get { return _permission; }
            set { SetProperty(ref _permission, value); }
        }

        /// <summary>
        /// Target count for a multi-invoice print; the success handler resets it to 0 when the
        /// success count reaches it.
        /// </summary>
        public int PrintInvoiceMultipleMaxCount
        {
            get { return _printInvoiceMultipleMaxCount; }
            set { SetProperty(ref _printInvoiceMultipleMaxCount, value); }
        }

        public int PrintInvoiceMultipleSuccessCount
        {
            get { return _printInvoiceMultipleSuccessCount; }
            set { SetProperty(ref _printInvoiceMultipleSuccessCount, value); }
        }

        /// <summary>
        /// Each command is created on first access and the same instance is returned afterwards.
        /// </summary>
        public DelegateCommand<PauseSale> PrintInvoiceCommand =>
            _printInvoiceCommand ?? (_printInvoiceCommand = new DelegateCommand<PauseSale>(OnPrintInvoice));
        public DelegateCommand<PauseSale> PrintOrderCommand =>
            _printOrderCommand ?? (_printOrderCommand = new DelegateCommand<PauseSale>(OnPrinOrder));
        public DelegateCommand<PauseSale> RemoveItemPauseSaleCommand =>
            _removeItemPauseSaleCommand ?? (_removeItemPauseSaleCommand = new DelegateCommand<PauseSale>(OnRemoveItemPauseSale));
        public DelegateCommand<PauseSale> ResumeSaleCommand =>
          _resumeSaleCommand ?? (_resumeSaleCommand = new DelegateCommand<PauseSale>(OnResumeSale));

        /// <summary>
        /// Seconds left before a pending request counts as unanswered; each tick decrements it
        /// while it is above zero.
        /// </summary>
        public int remainingMqttTimeout { get; set; }
        public string LastTopic
        {
            get { return _lastTopic; }
            set { SetProperty(ref _lastTopic, value); }
        }
        public InfoResponseMQTTList<PauseSaleMQTT> LastDataForMQTT
        {
            get { return _lastDataForMQTT; }
            set { SetProperty(ref _lastDataForMQTT, value); }
        }
        public PauseSale LastSelectedPauseSale
        {
            get { return _lastSelectedPauseSale; }
            set { SetProperty(ref _lastSelectedPauseSale, value); }
        }
        #endregion

        public PauseSaleViewModel(
            IDialogService dialogService,
            IEventAggregator ea,
            IShopsRepository repository)
        {
            _ea = ea;
            _dialogService = dialogService;
            _realmManager = new RealmManager();
            _repository = repository;
            // Both loggers write into a Logs folder under the user's local application data
            // folder.
            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folderPath = $"{appDataFolder}\\OBLAREX\\Logs";
            // Text log rolls daily and also when a file reaches 1024 * 1024 * 1024 bytes (1 GiB),
            // keeping at most 14 files.
            _log = new LoggerConfiguration()
                .WriteTo
                .File(Path.Combine(folderPath, "log.txt"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 14
                )
                .CreateLogger();

            // Error log writes one JSON object per entry, followed by a blank line, with exception
            // properties destructured into fields; it keeps at most 7 files.
            _logError = new LoggerConfiguration()
              .Enrich.WithExceptionDetails(new Serilog.Exceptions.Core.DestructuringOptionsBuilder()
                  .WithDefaultDestructurers())
              .WriteTo
              .File(new JsonFormatter(closingDelimiter: "\n\n", renderMessage: true), Path.Combine(folderPath, "error.txt"),
                  fileSizeLimitBytes: 1024 * 1024 * 1024,
                  rollingInterval: RollingInterval.Day,
                  rollOnFileSizeLimit: true,
                  retainedFileCountLimit: 7
              )
              .CreateLogger();

            // Set to an empty list here so the Count check in the delete path does not meet null
            // if OnDialogOpened fails before its load.
            KitchenDisplayList = new List<KitchenDisplayData>();
            // && binds tighter than ||, so this picks parent, private-parent or normal mode, the
            // same test the mode helpers make. It reads the shared settings directly because the
            // SolveNorettings property stays null until OnDialogOpened. OnDialogClosed repeats
            // this test to pick which tokens to unsubscribe, so the two must stay in step.
            if (Helper.Utility.Instance.SolveNorettings.isEnableMQTTPOSPOS &&
              Helper.Utility.Instance.SolveNorettings.isMQTTPOSPOSParentMode ||
              (Helper.Utility.Instance.SolveNorettings.isEnableMQTTPrivate &&
              Helper.Utility.Instance.SolveNorettings.isMQTTPrivateParentMode) ||
              (!Helper.Utility.Instance.SolveNorettings.isEnableMQTTPrivate &&
              !Helper.Utility.Instance.SolveNorettings.isEnableMQTTPOSPOS))
            {
                _mqttOrderAllEvent = _ea.GetEvent<MQTTOrderAllSentEvent>();
                _mqttOrderAllForChildEvent = _ea.GetEvent<MQTTReceiveOrderAllForChildSentEvent>();
                _printInvoiceMultipleSuccessSentEvent = _ea.GetEvent<PrintInvoiceMultipleSuccessSentEvent>();
                _mqttOrderAllToken = _mqttOrderAllEvent.Subscribe(OnUpdatePauseSaleAll);
                _mqttReceiveOrderAllForChildToken = _mqttOrderAllForChildEvent.Subscribe(OnUpdatePauseSaleAll);
                _printInvoiceMultipleSuccessToken = _printInvoiceMultipleSuccessSentEvent.Subscribe(ReceivePrintInvoiceMultipleSuccess, ThreadOption.UIThread);
            }
            else
            {
                _getOrderResponseEvent = _ea.GetEvent<MQTTGetOrderResponseEvent>();
                _summaryByDeviceResponseEvent = _ea.GetEvent<MQTTSummaryByDeviceResponseEvent>();
                _summaryRealtimeResponseEvent = _ea.GetEvent<MQTTSummaryRealtimeResponseEvent>();
                _clientRequestDoneEvent = _ea.GetEvent<MQTTClientRequestDoneEvent>();
                _getOrderResponseToken = _getOrderResponseEvent.Subscribe(OnGetOrderResponse, ThreadOption.UIThread);
                _summaryByDeviceResponseToken = _summaryByDeviceResponseEvent.Subscribe(OnSummaryByDeviceResponse, ThreadOption.UIThread);
                _summaryRealtimeResponseToken = _summaryRealtimeResponseEvent.Subscribe(OnSummaryByRealtimeResponse, ThreadOption.UIThread);
                _clientRequestDoneToken = _clientRequestDoneEvent.Subscribe(OnClientRequestDone, ThreadOption.UIThread);
            }
            // The timer is bound to the dispatcher of the thread that constructs this view model,
            // so its ticks run on that thread.
            DispatcherTimeoutMqtt();
        }

        /// <summary>
        /// Arms the countdown. With 5 seconds, ticks take the counter 5→4→3→2→1→0 and the sixth
        /// tick, about six seconds after start, raises the timeout.
        /// </summary>
        public void StartMQttimeout(int seconds)
        {
            remainingMqttTimeout = seconds;
            timeoutMqtt.Start();
        }

        /// <summary>
        /// Called by reply handlers and on close, so no stale timeout fires once a request is
        /// settled.
        /// </summary>
        public void StopMqttTimeout()
        {
            timeoutMqtt.Stop();
            remainingMqttTimeout = 0;
        }

        private void DispatcherTimeoutMqtt()
        {
            // Background priority lets input and rendering work on the dispatcher run ahead of the
            // ticks.
            timeoutMqtt = new DispatcherTimer(
                new TimeSpan(0, 0, 0, 1),
                DispatcherPriority.Background,
                TimeoutMqtt_Tick,
                Dispatcher.CurrentDispatcher
            );
            // Created stopped; nothing ticks until a request calls StartMQttimeout.
            timeoutMqtt.IsEnabled = false;
        }

        /// <summary>
        /// Declared async void because the summary branch awaits its alert before closing;
        /// exceptions escaping here are not caught inside this method.
        /// </summary>
        private async void TimeoutMqtt_Tick(object sender, EventArgs e)
        {
            if (remainingMqttTimeout > 0)
            {
                remainingMqttTimeout--;
            }
            else
            {
                // The timer is stopped before any dialog is shown, so no further ticks arrive
                // while the user answers.
                _log.Information($"Send Request Timeout => Topic = {LastTopic}\n");
                //cancel timeout
                StopMqttTimeout();
                HideLoading();
                //show dialog retry
                if (LastTopic.Contains("summary/request"))
                {
                    await Helper.Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "การเชื่อมต่อกับเครื่องหลักมีปัญหา, กรุณาทำรายการใหม่อีกครั้ง", "", PAUSE_SALE_DIALOG_HOST, null);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                }
                else if (LastTopic.Contains("get/order/request") || LastTopic.Contains("/print/invoice/request") || LastTopic.Contains("/print/order/request"))
                {
                    ShowAlertMessage("การเชื่อมต่อกับเครื่องหลักมีปัญหา, กรุณาทำรายการใหม่อีกครั้ง", StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
                }
                else
                {
                    // Any other topic (in this class only the table removal) gets a confirm;
                    // accepting republishes LastDataForMQTT and restarts the countdown, while
                    // declining leaves the request dropped.
                    Helper.Utility.Instance.ShowConfirmDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "การเชื่อมต่อกับเครื่องหลักมีปัญหา, กรุณาทำรายการใหม่อีกครั้ง", "ส่งอีกครั้ง", "ยกเลิก", PAUSE_SALE_DIALOG_HOST, (bool result) =>
                    {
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
        #region "Receive OBLAREX MQTT"
        /// <summary>
        /// The broadcast payload is ignored; the list is always reloaded from local storage.
        /// </summary>
        private void OnUpdatePauseSaleAll(InfoResponseMQTTList<PauseSale> obj)
        {
            GetPauseSaleAll();
        }
        /// <summary>
        /// Ends any pending child request, such as a removal: stops the countdown, hides loading
        /// and clears topic and body, so no timeout or resend follows.
        /// </summary>
        private void OnClientRequestDone((string topic, MQTTPaymentResponse body) body)
        {
            string topic = body.topic;
            MQTTPaymentResponse data = body.body;

            _log.Information($"OnClientRequestDone => {topic}\n");
            //cancel timeout
            StopMqttTimeout();
            HideLoading();
            //clear request
            LastTopic = "";
            LastDataForMQTT = null;
        }
        /// <summary>
        /// Reply to a get/order request sent by resume or by either print action. LastTopic, set
        /// when the request went out, decides which of the three this reply completes.
        /// </summary>
        private void OnGetOrderResponse(InfoResponseMQTTList<PauseSaleMQTT> response)
        {
            try
            {
                _log.Information("OnClientRequestDone => " + Utility.Instance.SerializeObject(response) + "\n");
                StopMqttTimeout();
                HideLoading();
                // Only the first order in the reply is used.
                PauseSaleMQTT pauseSaleLite = response.data[0];
                var tempResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(response));
                var converPauseSale = (PauseSaleLite: pauseSaleLite, StaffList, MemberList, BaseProductList, ToppingList);
                // Conversion matches the order against the staff, member, product and topping
                // lists received on open; when items do not match, newPauseSale is null and
                // orderErrorList names them.
                var resultConvert = Utility.Instance.ConvertPauseSaleLiteToPauseSale(converPauseSale.PauseSaleLite, converPauseSale.StaffList, converPauseSale.MemberList, converPauseSale.BaseProductList, converPauseSale.ToppingList);
                PauseSale pauseSale = resultConvert.newPauseSale;
                var orderProductFilterMasterList = resultConvert.orderErrorList;
                if (pauseSale == null)
                {
                    // Builds a numbered list, for example items named "A" and "B" give "1. A\n2.
                    // B\n".
                    var message = orderProductFilterMasterList.Select((value, index) => new { value, index })
                        .Aggregate("", (sum, item) => sum + $"{item.index + 1}. {item.value.name}" + "\n");
                    ShowAlertMessage($"สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n{message}",
                        StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
                    return;
                }
                // The topic is rebuilt from the reply's table_no, so a print branch runs only when
                // the reply is for the table the request named.
                if (LastTopic.Equals($"{pauseSale.table_no}/print/invoice/request"))
                {
                    DialogParameters param = new DialogParameters();
                    param.Add("PauseSale", ObjectCopier.Clone<PauseSale>(pauseSale));
                    param.Add("PrintPauseSaleType", PrintPauseSaleType.Cashier);
                    param.Add("RawSummaryReceipt", RawSummaryReceipt);
                    _dialogService.ShowDialogSafe("PrintPauseSaleView", param, r => { });
                }
                else if (LastTopic.Equals($"{pauseSale.table_no}/print/order/request"))
                {
                    DialogParameters param = new DialogParameters();
                    param.Add("PauseSale", ObjectCopier.Clone<PauseSale>(pauseSale));
                    param.Add("PrintPauseSaleType", PrintPauseSaleType.Kitchen);
                    param.Add("RawSummaryReceipt", RawSummaryReceipt);
                    _dialogService.ShowDialogSafe("PrintPauseSaleView", param, r => { });
                }
                else
                {
                    // Resume path: closes with OK and the converted order, matching what
                    // OnResumeSale does directly in parent mode.
                    DialogParameters param = new DialogParameters();
                    param.Add("PauseSale", pauseSale);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
                }
                // The "ResumeOrder" event is tracked for all three branches, the print ones
                // included.
                SendTrackAnlytics("ResumeOrder");
            }
            catch (Exception ex)
            {
                // The catch also hides loading, since an exception can occur before or after
                // HideLoading above.
                _logError.Error(ex, ex.Message);
                HideLoading();
                ShowAlertMessage(ex.Message, StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
            }
        }

        /// <summary>
        /// Reply to the summary/request sent from OnDialogOpened; it settles the pending request
        /// before rendering the list.
        /// </summary>
        private void OnSummaryByDeviceResponse(InfoResponseMQTTList<PauseSaleForSummaryTopic> response)
        {
            try
            {
                _log.Information("OnSummaryByDeviceResponse\n");
                StopMqttTimeout();
                LastTopic = "";
                LastDataForMQTT = null;
                // Round-trips through JSON to turn the summary-topic objects into PauseSale
                // records.
                var pauseSale = Utility.Instance.DeserializeObjectList<PauseSale>(Utility.Instance.SerializeObject(response.data));

                MapingRenderPauseSaleList(pauseSale);
                HideLoading();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                HideLoading();
                ShowAlertMessage(ex.Message, StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
            }
        }
        /// <summary>
        /// Handles pushed list updates; unlike the device reply it leaves the countdown, the
        /// pending topic and the loading state untouched.
        /// </summary>
        private void OnSummaryByRealtimeResponse(InfoResponseMQTTList<PauseSaleForSummaryTopic> response)
        {
            try
            {
                _log.Information("OnSummaryByDeviceResponse\n");
                var pauseSale = Utility.Instance.DeserializeObjectList<PauseSale>(Utility.Instance.SerializeObject(response.data));

                MapingRenderPauseSaleList(pauseSale);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                ShowAlertMessage(ex.Message, StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
            }
        }

        /// <summary>
        /// Example: with max 3, receiving 1 and then 2 only updates the success count; receiving 3
        /// resets both counters to 0.
        /// </summary>
        private void ReceivePrintInvoiceMultipleSuccess(int indexCount)
        {
            PrintInvoiceMultipleSuccessCount = indexCount;
            if (PrintInvoiceMultipleSuccessCount == PrintInvoiceMultipleMaxCount)
            {
                PrintInvoiceMultipleMaxCount = 0;
                PrintInvoiceMultipleSuccessCount = 0;
            }
        }
        #endregion
        /// <summary>
        /// Parent and normal mode open the print dialog at once with a copy made by
        /// ObjectCopier.Clone; child mode must first fetch the full order from the parent.
        /// </summary>
        private void OnPrintInvoice(PauseSale pauseSale)
        {
            if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
            {
                DialogParameters param = new DialogParameters();
                param.Add("PauseSale", ObjectCopier.Clone<PauseSale>(pauseSale));
                param.Add("PrintPauseSaleType", PrintPauseSaleType.Cashier);
                param.Add("RawSummaryReceipt", RawSummaryReceipt);
                _dialogService.ShowDialogSafe("PrintPauseSaleView", param, r => { });
            }
            else if (isOBLAREXChildMode() || isPrivateChildMode())
            {
                ShowLoading();
                MQTTClientRequest mqttUpdateShopRequest = new MQTTClientRequest
                {
                    topic = $"{pauseSale.table_no}/get/order/request",
                    dbname = SolveNorettings.DBName,
                    version = Utility.Instance.Version,
                    platform = "windows"
                };
                _ea.GetEvent<MQTTClientRequestSentEvent>().Publish(mqttUpdateShopRequest);
                // LastTopic holds the print topic, not the get/order topic sent, so
                // OnGetOrderResponse prints instead of closing, and a timeout takes the alert-only
                // branch.
                LastTopic = $"{pauseSale.table_no}/print/invoice/request";
                StartMQttimeout(TIMEOUT_SECONDS);
            }
            // If no mode matches, nothing is printed, yet the event is still tracked.
            SendTrackAnlytics("PrintPauseSale");
        }

        /// <summary>
        /// Same flow as OnPrintInvoice, except it prints for the kitchen and tags the pending
        /// request with the print/order topic.
        /// </summary>
        private void OnPrinOrder(PauseSale pauseSale)
        {
            if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
            {
                DialogParameters param = new DialogParameters();
                param.Add("PauseSale", ObjectCopier.Clone<PauseSale>(pauseSale));
                param.Add("PrintPauseSaleType", PrintPauseSaleType.Kitchen);
                param.Add("RawSummaryReceipt", RawSummaryReceipt);
                _dialogService.ShowDialogSafe("PrintPauseSaleView", param, r => { });
            }
            else if (isOBLAREXChildMode() || isPrivateChildMode())
            {
                ShowLoading();
                MQTTClientRequest mqttUpdateShopRequest = new MQTTClientRequest
                {
                    topic = $"{pauseSale.table_no}/get/order/request",
                    dbname = SolveNorettings.DBName,
                    version = Utility.Instance.Version,
                    platform = "windows"
                };
                _ea.GetEvent<MQTTClientRequestSentEvent>().Publish(mqttUpdateShopRequest);
                LastTopic = $"{pauseSale.table_no}/print/order/request";
                StartMQttimeout(TIMEOUT_SECONDS);
            }
            SendTrackAnlytics("PrintPauseSale");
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
        /// Renders lists that arrive over MQTT: newest createAt first, exposed through the default
        /// view of the new collection.
        /// </summary>
        private void MapingRenderPauseSaleList(List<PauseSale> pauseSales)
        {
            pauseSales = pauseSales.OrderByDescending(item => item.createAt).ToList();
            PauseSaleList = new ObservableCollection<PauseSale>(pauseSales);
            PauseSaleListCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(PauseSaleList);
            // Raised explicitly so bindings refresh even when SetProperty found the same view
            // instance and raised nothing.
            RaisePropertyChanged("PauseSaleListCollectionView");
        }

        /// <summary>
        /// async void, so every failure is caught here: logged, loading hidden, and after a 300 ms
        /// delay the message is shown.
        /// </summary>
        private async void GetPauseSaleAll()
        {
            try
            {
                ShowLoading();
                List<PauseSale> pauseSales = await PauseSaleHelper.Instance.GetAll();
                pauseSales = pauseSales.OrderByDescending(item => item.createAt).ToList();
                PauseSaleList = new ObservableCollection<PauseSale>(pauseSales);
                // Builds a fresh ListCollectionView, whereas MapingRenderPauseSaleList uses the
                // collection's default view.
                PauseSaleListCollectionView = new ListCollectionView(PauseSaleList);
                RaisePropertyChanged("PauseSaleListCollectionView");
                HideLoading();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                HideLoading();
                await Task.Delay(300);
                ShowAlertMessage(ex.Message, StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
            }
        }

        /// <summary>
        /// Wraps one order, converted with StaffData, in the envelope for a body-carrying request;
        /// from and to pass through unchanged and each call draws a new transaction id.
        /// </summary>
        private InfoResponseMQTTList<PauseSaleMQTT> GetPauseSaleDataForMQTT(string topic, PauseSale pauseSale, List<int> from, List<int> to)
        {
            string ticketId = Utility.Instance.GetTicketID();
            PauseSaleMQTT pauseSaleLite = Utility.Instance.ConvertPauseSaleToPauseSaleLite(pauseSale, StaffData);
            InfoResponseMQTTList<PauseSaleMQTT> data = new InfoResponseMQTTList<PauseSaleMQTT>
            {
                topic = topic,
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                ticket_id = ticketId,
                transaction_id = Utility.Instance.GetTransactionID(),
                data = new List<PauseSaleMQTT> { pauseSaleLite },
                from = from,
                to = to,
                dbname = SolveNorettings.DBName
            };
            return data;
        }

        /// <summary>
        /// Parent and normal mode close with the listed order itself, not a copy. Child mode asks
        /// the parent for the full order, and OnGetOrderResponse closes the dialog when the reply
        /// arrives.
        /// </summary>
        private void OnResumeSale(PauseSale pauseSale)
        {
            if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
            {
                DialogParameters param = new DialogParameters();
                param.Add("PauseSale", pauseSale);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
                SendTrackAnlytics("ResumeOrder");
            }
            else if (isOBLAREXChildMode() || isPrivateChildMode())
            {
                ShowLoading();
                LastTopic = $"{pauseSale.table_no}/get/order/request";
                MQTTClientRequest mqttUpdateShopRequest = new MQTTClientRequest
                {
                    topic = $"{pauseSale.table_no}/get/order/request",
                    dbname = SolveNorettings.DBName,
                    version = Utility.Instance.Version,
                    platform = "windows"
                };
                _ea.GetEvent<MQTTClientRequestSentEvent>().Publish(mqttUpdateShopRequest);
                StartMQttimeout(TIMEOUT_SECONDS);
            }
        }

        /// <summary>
        /// Appends the current staff info; any logging failure is swallowed so it never interrupts
        /// the delete that calls it.
        /// </summary>
        private void WriteLogInfomationFile(string content)
        {
            try
            {
                string updateContent = $"{content}  |  Staff: {Utility.Instance.StaffInfo}\n";
                _log.Information(updateContent);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The PIN check runs first; only if it passes is the confirm shown, and the confirm
        /// callback does the whole deletion.
        /// </summary>
        private void OnRemoveItemPauseSale(PauseSale pauseSale)
        {
            // Staff allowed to authorise this permission; an empty result makes VerifyPinCode pass
            // without asking.
            var selectedStaffList = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "cancel_pause_sell_access");
            if (VerifyPinCode(Permission?.cancel_pause_sell_access == true, selectedStaffList, "cancel_pause_sell_access"))
            {
                Helper.Utility.Instance.ShowDeleteDialogAsync("ลบรายการขาย", $"ยืนยันการลบรายการขาย {pauseSale.title} ใช่หรือไม่", StringExtenstions.Translate("DialogConfirmBtn"), StringExtenstions.Translate("DialogCancelBtn"), PAUSE_SALE_DIALOG_HOST, async (bool result) =>
                {
                    if (result)
                    {
                        try
                        {
                            var copiedPauseSale = pauseSale;
                            // For the log entry only: staff fields are converted on a clone, so
                            // the order passed to the deletes keeps its original staff strings.
                            if (pauseSale.staff != null || pauseSale.actual_staff_detail != null)
                            {
                                copiedPauseSale = ObjectCopier.Clone(pauseSale);
                                if (!string.IsNullOrWhiteSpace(pauseSale.staff))
                                {
                                    copiedPauseSale.staff = Helper.Utility.Instance.SerializeAndChangeType<StaffLite>(copiedPauseSale.staff);
                                }
                                if (!string.IsNullOrWhiteSpace(pauseSale.actual_staff_detail))
                                {
                                    copiedPauseSale.actual_staff_detail = Helper.Utility.Instance.SerializeAndChangeType<StaffLite>(copiedPauseSale.actual_staff_detail);
                                }
                                WriteLogInfomationFile($"Delete PauseSale => {Helper.Utility.Instance.SerializeObject(copiedPauseSale)}");
                            }
                            else
                            {
                                WriteLogInfomationFile($"Delete PauseSale => {Helper.Utility.Instance.SerializeObject(pauseSale)}");
                            }
                            // Repository failures are swallowed, so the local and MQTT steps below
                            // still run.
                            try
                            {
                                await _repository.DeletePauseSaleAsync(pauseSale);
                            }
                            catch (Exception)
                            {
                            }

                            if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                            {
                                await PauseSaleHelper.Instance.Delete(pauseSale);
                                UpdatePauseSaleCount();
                                // Looked up by _id. When not found (-1), the list stays unchanged
                                // and no broadcast is sent.
                                var findIndex = PauseSaleList.ToList().FindIndex(item => item._id.Equals(pauseSale._id));
                                if (findIndex > -1)
                                {
                                    // With kitchen displays configured, the listed item's alerts
                                    // are replaced by a single Cancel and published to them before
                                    // the item is removed.
                                    if (KitchenDisplayList.Count > 0)
                                    {
                                        PauseSaleList[findIndex].alert.Clear();
                                        PauseSaleList[findIndex].alert.Add(ActionKitchenType.Cancel.Value);
                                        _ea.GetEvent<ActionKitchenPauseSaleSentEvent>().Publish(PauseSaleList[findIndex]);
                                    }
                                    // The list is copied, shortened and reassigned rather than
                                    // edited in place, and a new view is built over the copy.
                                    var tempObservableCollection = ObjectCopier.Clone<ObservableCollection<PauseSale>>(PauseSaleList);
                                    tempObservableCollection.RemoveAt(findIndex);
                                    PauseSaleList = tempObservableCollection;
                                    PauseSaleListCollectionView = new ListCollectionView(PauseSaleList);
                                    RaisePropertyChanged("PauseSaleListCollectionView");
                                    // Broadcasts the full stored list. In parent and normal mode
                                    // this view model subscribed to that same event, so
                                    // OnUpdatePauseSaleAll then reloads its own list from storage.
                                    PublishPauseSaleAll();
                                }
                            }
                            else if (isOBLAREXChildMode() || isPrivateChildMode())
                            {
                                ShowLoading();
                                // Sent with empty from and to lists. The body is kept in
                                // LastDataForMQTT so the timeout confirm can resend it;
                                // OnClientRequestDone clears it when the parent answers.
                                var request = GetPauseSaleDataForMQTT($"{pauseSale.table_no}/remove/table/request", pauseSale, new List<int>() { }, new List<int>() { });
                                LastTopic = $"{pauseSale.table_no}/remove/table/request";
                                LastDataForMQTT = request;
                                _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(request);
                                StartMQttimeout(TIMEOUT_SECONDS);
                            }
                            SendTrackAnlytics("RemoveItemPauseSale");
                        }
                        catch (Exception ex)
                        {
                            _logError.Error(ex, ex.Message);
                            ShowAlertMessage(ex.Message, StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Reads every stored order at send time, so the broadcast already reflects the deletion
        /// awaited before it.
        /// </summary>
        private async void PublishPauseSaleAll()
        {
            var ticketId = Utility.Instance.GetTicketID();
            List<PauseSale> pauseSales = await PauseSaleHelper.Instance.GetAll();
            InfoResponseMQTTList<PauseSale> data = new InfoResponseMQTTList<PauseSale>
            {
                _id = "",
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                data = pauseSales,
                dbname = Helper.Utility.Instance.SolveNorettings.DBName,
                message = "",
                ticket_id = ticketId
            };
            _ea.GetEvent<MQTTOrderAllSentEvent>().Publish(data);
        }

        /// <summary>
        /// Payload-free event that tells other subscribers to refresh their paused-sale count.
        /// </summary>
        private void UpdatePauseSaleCount()
        {
            _ea.GetEvent<PauseSaleSentEvent>().Publish();
        }

        /// <summary>
        /// Passes without a dialog when no staff hold the permission or when access is already
        /// true; otherwise the PIN dialog decides. isVerify is read right after ShowDialogSafe
        /// returns, so the callback's result counts only if it has run by then.
        /// </summary>
        private bool VerifyPinCode(bool access, List<Staff> selectedStaffList, string key)
        {
            if (selectedStaffList.Count == 0)
            {
                return true;
            }
            else
            {
                var isVerify = access;
                if (!access)
                {
                    DialogParameters param = new DialogParameters();
                    param.Add("StaffList", selectedStaffList);
                    param.Add("PermissionKey", key);
                    _dialogService.ShowDialogSafe("VerifyPinCodeView", param, r =>
                    {
                        isVerify = r.Result == ButtonResult.OK;
                    });
                }
                return isVerify;
            }
        }

        /// <summary>
        /// Normal mode means neither MQTT kind is enabled, whatever the parent and child flags say.
        /// </summary>
        public bool isEnableNormalMode()
        {
            return !SolveNorettings.isEnableMQTTPrivate && !SolveNorettings.isEnableMQTTPOSPOS;
        }

        /// <summary>
        /// Parent mode needs both the enable flag and the parent flag of the same MQTT kind.
        /// </summary>
        public bool isOBLAREXParentMode()
        {
            return SolveNorettings.isEnableMQTTPOSPOS && SolveNorettings.isMQTTPOSPOSParentMode;
        }

        public bool isPrivateParentMode()
        {
            return SolveNorettings.isEnableMQTTPrivate && SolveNorettings.isMQTTPrivateParentMode;
        }

        /// <summary>
        /// Child checks are private and used only to pick the request branch in the handlers and on
        /// close.
        /// </summary>
        private bool isOBLAREXChildMode()
        {
            return SolveNorettings.isEnableMQTTPOSPOS && SolveNorettings.isMQTTPOSPOSChildMode;
        }

        private bool isPrivateChildMode()
        {
            return SolveNorettings.isEnableMQTTPrivate && SolveNorettings.isMQTTPrivateChildMode;
        }

        /// <summary>
        /// The alert task is not awaited, so callers carry on at once; only the timeout's summary
        /// branch awaits its alert.
        /// </summary>
        private void ShowAlertMessage(string message, string title)
        {
            Helper.Utility.Instance.ShowAlertDialogAsync(title, message, "", PAUSE_SALE_DIALOG_HOST, null);
        }

        /// <summary>
        /// Both trackers send a "PauseSaleView" App Center event carrying a single EventAction
        /// property.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            var eventData = new Dictionary<string, string>
            {
                { "EventAction", eventAction }
            };
            Analytics.TrackEvent("PauseSaleView", eventData);
        }
        private static void SendTrackNavigateAnlytics()
        {
            var eventData = new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            };
            Analytics.TrackEvent("PauseSaleView", eventData);
        }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is never blocked, even with a request still pending.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Uses the constructor's mode test to release the tokens that test subscribed. The child
        /// branch also stops the countdown, so no timeout dialog appears after the dialog closes.
        /// </summary>
        public void OnDialogClosed()
        {
            if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
            {
                _mqttOrderAllEvent.Unsubscribe(_mqttOrderAllToken);
                _mqttOrderAllForChildEvent.Unsubscribe(_mqttReceiveOrderAllForChildToken);
                _printInvoiceMultipleSuccessSentEvent.Unsubscribe(_printInvoiceMultipleSuccessToken);
            }
            else if (isOBLAREXChildMode() || isPrivateChildMode())
            {
                //cancel timeout mqtt
                StopMqttTimeout();
                //clear request
                LastTopic = "";
                LastDataForMQTT = null;
                LastSelectedPauseSale = null;
                _getOrderResponseEvent.Unsubscribe(_getOrderResponseToken);
                _summaryByDeviceResponseEvent.Unsubscribe(_summaryByDeviceResponseToken);
                _summaryRealtimeResponseEvent.Unsubscribe(_summaryRealtimeResponseToken);
                _clientRequestDoneEvent.Unsubscribe(_clientRequestDoneToken);
            }
        }

        /// <summary>
        /// Settings and the kitchen display list load here, before the first list fetch. Until then
        /// SolveNorettings is null and the mode helpers cannot be used.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // Writes through the static Serilog logger, not through _log or _logError.
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}" + "\n");
            try
            {
                // Every parameter is optional. A missing key leaves the current value, so lists
                // not supplied stay null, except BaseProductList, which stays empty.
                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }
                if (parameters.ContainsKey("Staff"))
                {
                    StaffData = parameters.GetValue<Staff>("Staff");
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
                if (parameters.ContainsKey("ShopSetting"))
                {
                    ShopSetting = parameters.GetValue<Model.Shop>("ShopSetting");
                }
                if (parameters.ContainsKey("RawSummaryReceipt"))
                {
                    RawSummaryReceipt = parameters.GetValue<RawSummaryReceipt>("RawSummaryReceipt");
                }
                Permission = PermissionHelper.Instance.permission;
                SolveNorettings = Helper.Utility.Instance.SolveNorettings;
                // Loaded before the mode branch, so the delete path sees the kitchen displays.
                KitchenDisplayList = await SQLiteHelper.Instance.GetKitchenDisplayLiteAllAsync();
                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                {
                    GetPauseSaleAll();
                }
                else if (isOBLAREXChildMode() || isPrivateChildMode())
                {
                    // Child mode asks the parent for the list. OnSummaryByDeviceResponse renders
                    // the reply; a timeout closes the dialog.
                    ShowLoading();
                    LastTopic = "summary/request";
                    MQTTClientRequest mqttUpdateShopRequest = new MQTTClientRequest
                    {
                        topic = "summary/request",
                        dbname = SolveNorettings.DBName,
                        version = Utility.Instance.Version,
                        platform = "windows"
                    };
                    _ea.GetEvent<MQTTClientRequestSentEvent>().Publish(mqttUpdateShopRequest);
                    StartMQttimeout(TIMEOUT_SECONDS);
                    _log.Information(JsonConvert.SerializeObject(mqttUpdateShopRequest) + "\n");
                }
                // Example widths: a 1920 px screen gives 1250, 1000 to 1024 px gives 1000, and 800
                // px gives 700.
                WidthModal = SystemParameters.PrimaryScreenWidth > 1024 ? 1250 : (SystemParameters.PrimaryScreenWidth < 1000) ? 700 : 1000;
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                // The 300 ms delay comes before the alert, as in GetPauseSaleAll; a failure here
                // leaves the dialog open without a list.
                await Task.Delay(300);
                ShowAlertMessage(ex.Message, StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
            }
        }
    }
}
