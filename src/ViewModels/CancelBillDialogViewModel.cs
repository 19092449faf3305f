/*
 * Collects a cancellation note for a bill and, when a refund detail is needed, decides how the
 * money goes back. The refund can go through a manual channel (cash, transfer, online), a fixed
 * channel matching the original payment, a void sent to an EDC card terminal through EDCService,
 * or a refund through the Beam cloud API. OnDialogOpened reads the dialog parameters, loads
 * settings and provider defaults, and builds the list of refund channels. The two confirm commands
 * then either close the dialog with OK plus "Note" and "PaymentSegmentDetail" parameters, or start
 * a device void whose reply arrives later through the EDC event handlers. Two one-second
 * DispatcherTimers count down the acknowledgement and the whole request, and a third polls the
 * terminal connection. Handlers ignore events whose provider differs from _activeEDCProvider, so
 * that field must be set before anything is sent.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Core;
using Serilog.Exceptions;
using Serilog.Exceptions.Core;
using Serilog.Formatting.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements Prism's IDialogAware, so the dialog service calls OnDialogOpened with the
    /// caller's parameters and closes the window when RequestClose is raised.
    /// </summary>
    public class CancelBillDialogViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Passed as the host name to every Utility alert and confirm call, so popups show inside
        /// this dialog rather than in another host.
        /// </summary>
        protected const string CANCEL_BILL_DIALOG_HOST = "CancelBillDialogHost";
        /// <summary>
        /// Used only to load the shop record in loadData.
        /// </summary>
        private readonly IShopsRepository _repository;
        private Logger _log;
        private Logger _logError;
        private IEventAggregator _ea;
        private RealmManager _realmManager;
        /// <summary>
        /// Provider used to parse terminal replies and to build the cancel payload; the void paths
        /// set it equal to _activeEDCProvider.
        /// </summary>
        public ProviderType edcProvider { get; set; }
        /// <summary>
        /// Provider that incoming EDC events are checked against and that SendData targets; events
        /// tagged with any other provider are dropped.
        /// </summary>
        public ProviderType _activeEDCProvider { get; set; }
        /// <summary>
        /// Terminal model, read by IsVoidApprovedWithSaleCode to decide whether a sale-code reply
        /// can count as a void.
        /// </summary>
        public EDCModelType edcModel { get; set; }

        private bool _isLoading;
        private bool _needSegmentPaymentDetail;
        private Shop _shopSetting;
        private bool _isEDCConnected;

        private string _title = "ยกเลิกใบกำกับภาษี";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private string _note;
        private ObservableCollection<BankAccount> _bankAccountList;
        private BankAccount _selectedBankAccount;
        private ObservableCollection<OnlinePayment> _onlinePaymentList;
        private OnlinePayment _selectedOnlinePayment;
        private ObservableCollection<FoodDelivery> _foodDeliveryList;
        private FoodDelivery _selectedFoodDelivery;
        private ObservableCollection<int> _hourList;
        private int _selectedHour;
        private ObservableCollection<int> _minuteList;
        private int _selectedMinute;
        private List<ContentModeProductData> _paymentReturntList;
        private ContentModeProductData _selectedPaymentReturn;
        /// <summary>
        /// Settings snapshot assigned in OnDialogOpened; the model and timeout helpers read it
        /// without a null check, so it must be set before a void starts.
        /// </summary>
        private SolveNorettings _solveNorettings;

        /// <summary>
        /// Re-entry guard for the two confirm actions; each sets it on entry and clears it in a
        /// finally block.
        /// </summary>
        public bool _isActionPerformed { get; set; }

        /// <summary>
        /// Polls whether the serial connection to the terminal is open.
        /// </summary>
        DispatcherTimer timerEDCConnected;
        /// <summary>
        /// Counts down remainingEDCTimeout while a void request waits for a reply.
        /// </summary>
        DispatcherTimer timeoutEDCSendData;
        /// <summary>
        /// Counts down remainingACKTimeout until the terminal confirms it received the command.
        /// </summary>
        DispatcherTimer timeoutEDCACK;
        private int _remainingEDCTimeout;
        private SegmentDetail _inputSegmentDetailType;
        private double _voidAmount;
        private bool _isCloudVoid;
        private bool _isEDCVoidSupported;
        /// <summary>
        /// Set once the cashier confirms a Beam QR bill was refunded by hand; it stays true for the
        /// life of this view model, so the second pass through OnConfirmCancelBill skips the
        /// prompt.
        /// </summary>
        private bool _beamManualRefundConfirmed;

        public string LineNotifyToken { get; set; }
        public bool isNotifyLineWhenCancel { get; set; }

        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        public bool needSegmentPaymentDetail
        {
            get { return _needSegmentPaymentDetail; }
            set { SetProperty(ref _needSegmentPaymentDetail, value);}
        }

        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        public TransactionHistory TransactionInput { get; set; }
        public TaxInvoiceUsingTransactionHistory TaxInvoiceInput { get; set; }

        public bool isEDCConnected
        {
            get { return _isEDCConnected; }
            set { SetProperty(ref _isEDCConnected, value); }
        }

        public string Note
        {
            get { return _note; }
            set { SetProperty(ref _note, value); }
        }

        public ObservableCollection<BankAccount> BankAccountList
        {
            get { return _bankAccountList; }
            set { SetProperty(ref _bankAccountList, value); }
        }

        public BankAccount SelectedBankAccount
        {
            get { return _selectedBankAccount; }
            set { SetProperty(ref _selectedBankAccount, value); }
        }

        public ObservableCollection<OnlinePayment> OnlinePaymentList
        {
            get { return _onlinePaymentList; }
            set { SetProperty(ref _onlinePaymentList, value); }
        }

        public OnlinePayment SelectedOnlinePayment
        {
            get { return _selectedOnlinePayment; }
            set { SetProperty(ref _selectedOnlinePayment, value); }
        }

        public ObservableCollection<FoodDelivery> FoodDeliveryList
        {
            get { return _foodDeliveryList; }
            set { SetProperty(ref _foodDeliveryList, value); }
        }

        public FoodDelivery SelectedFoodDelivery
        {
            get { return _selectedFoodDelivery; }
            set { SetProperty(ref _selectedFoodDelivery, value); }
        }

        public ObservableCollection<int> HourList
        {
            get { return _hourList; }
            set { SetProperty(ref _hourList, value); }
        }

        public int SelectedHour
        {
            get { return _selectedHour; }
            set { SetProperty(ref _selectedHour, value); }
        }

        public ObservableCollection<int> MinuteList
        {
            get { return _minuteList; }
            set { SetProperty(ref _minuteList, value); }
        }

        public int SelectedMinute
        {
            get { return _selectedMinute; }
            set { SetProperty(ref _selectedMinute, value); }
        }

        public List<ContentModeProductData> PaymentReturntList
        {
            get { return _paymentReturntList; }
            set { SetProperty(ref _paymentReturntList, value); }
        }

        public ContentModeProductData SelectedPaymentReturn
        {
            get { return _selectedPaymentReturn; }
            set { SetProperty(ref _selectedPaymentReturn, value); }
        }

        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        public int remainingEDCTimeout
        {
            get { return _remainingEDCTimeout; }
            set { SetProperty(ref _remainingEDCTimeout, value); }
        }

        /// <summary>
        /// Plain property without change notification; only the ACK timer tick reads it.
        /// </summary>
        public int remainingACKTimeout { get; set; }

        /// <summary>
        /// Starts true, goes false while a device or Beam void is pending, and returns to true once
        /// a reply, error or close arrives.
        /// </summary>
        private bool _canCloseDialogForEDC = true;
        public bool CanCloseDialogForEDC
        {
            get { return _canCloseDialogForEDC; }
            set { SetProperty(ref _canCloseDialogForEDC, value); }
        }

        private string _edcReferenceCode = "";
        public string EDCReferenceCode
        {
            get { return _edcReferenceCode; }
            set { SetProperty(ref _edcReferenceCode, value); }
        }

        private string _edcUniqueID = "";
        public string EdcUniqueID
        {
            get { return _edcUniqueID; }
            set { SetProperty(ref _edcUniqueID, value); }
        }

        public SegmentDetail InputSegmentDetailType
        {
            get { return _inputSegmentDetailType; }
            set { SetProperty(ref _inputSegmentDetailType, value); }
        }

        public double VoidAmount
        {
            get { return _voidAmount; }
            set { SetProperty(ref _voidAmount, value); }
        }

        public bool isCloudVoid
        {
            get { return _isCloudVoid; }
            set { SetProperty(ref _isCloudVoid, value); }
        }

        public bool isEDCVoidSupported
        {
            get { return _isEDCVoidSupported; }
            set { SetProperty(ref _isEDCVoidSupported, value); }
        }

        private DelegateCommand _confirmCancelBillCommand;
        /// <summary>
        /// ObservesProperty(Note) re-queries OnCanExcute on every edit of the note, so the button
        /// enables only when the note holds non-blank text.
        /// </summary>
        public DelegateCommand ConfirmCancelBillCommand =>
            _confirmCancelBillCommand ?? (_confirmCancelBillCommand = new DelegateCommand(OnConfirmCancelBill, OnCanExcute).ObservesProperty(() => Note));

        private DelegateCommand _confirmCancelBillForEDCCommand;
        /// <summary>
        /// Also observes Note, and its can-execute check additionally rejects tax invoices.
        /// </summary>
        public DelegateCommand ConfirmCancelBillForEDCCommand =>
            _confirmCancelBillForEDCCommand ?? (_confirmCancelBillForEDCCommand = new DelegateCommand(OnConfirmCancelBillForEDC, OnCanConfirmCancelBillForEDC).ObservesProperty(() => Note));

        private bool OnCanExcute()
        {
            return !string.IsNullOrWhiteSpace(Note);
        }

        /// <summary>
        /// Turns the EDC confirm off for tax invoices whatever the note says; for example, with
        /// TaxInvoiceInput set and Note "refund", it returns false.
        /// </summary>
        private bool OnCanConfirmCancelBillForEDC()
        {
            if (TaxInvoiceInput != null)
                return false;
            return !string.IsNullOrWhiteSpace(Note);
        }

        private DelegateCommand<KeyEventArgs> _keyDownEventCommand;
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand =>
            _keyDownEventCommand ?? (_keyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler));

        /// <summary>
        /// Every instance builds its own loggers, subscribes to the EDCService singleton's events
        /// and creates the three timers. The subscriptions keep this instance reachable from the
        /// singleton until OnDialogClosed removes them.
        /// </summary>
        public CancelBillDialogViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
            _realmManager = new RealmManager();
            // Both log files sit under the user's LocalApplicationData folder.
            string appdataLogFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\Logs";
            // Plain-text log that rolls daily and keeps 14 files. shared: true lets other loggers
            // and processes write to the same file at the same time.
            _log = new LoggerConfiguration().WriteTo.File(Path.Combine(appdataLogFolder, "log.txt"),
                          outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                          fileSizeLimitBytes: 1073741824, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: false, shared: true, retainedFileCountLimit: 14).CreateLogger();
            // Separate JSON error log enriched with destructured exception details; it keeps 7
            // daily files.
            _logError = new LoggerConfiguration().Enrich.WithExceptionDetails(new DestructuringOptionsBuilder().WithDefaultDestructurers())
                          .WriteTo.File(new JsonFormatter(closingDelimiter: "\n\n", renderMessage: true), Path.Combine(appdataLogFolder, "error.txt"),
                          fileSizeLimitBytes: 1073741824, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: false, shared: true, retainedFileCountLimit: 7).CreateLogger();

            //EDC
            EDCService.Instance.SendCommandSuccessEvent += SerialPort_SendCommandSuccessEvent;
            // Each handler for a provider-tagged event filters on _activeEDCProvider.
            // ErrorReceived and ExceptionEvent carry no provider and are handled for every
            // terminal.
            EDCService.Instance.DataReceived += SerialPort_DataReceived;
            EDCService.Instance.RawDataReceived += SerialPort_RawDataReceived;
            EDCService.Instance.EDCBusyReceived += SerialPort_EDCBusyReceived;
            EDCService.Instance.ErrorReceived += SerialPort_ErrorReceived;
            EDCService.Instance.ExceptionEvent += SerialPort_ExceptionEvent;
            // The connection poll starts enabled at once; the two timeout timers are created
            // disabled and only run between Start and Stop.
            DispatcherTimerEDCConnected();
            DispatcherTimeoutEDCSendData();
            DispatcherTimeoutEDCACK();
        }

        void DispatcherTimeoutEDCACK()
        {
            // Ticks once a second at Background priority on the dispatcher of the thread that
            // built this view model.
            timeoutEDCACK = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0), DispatcherPriority.Background, TimeoutEDCACK_Tick, Dispatcher.CurrentDispatcher);
            timeoutEDCACK.IsEnabled = false;
        }

        /// <summary>
        /// Sets the counter and starts the timer. With 10, ten ticks bring it down to 0 and the
        /// eleventh raises the no-reply alert, so the wait is about 11 seconds.
        /// </summary>
        public void StartEDCACKTimeout(int seconds)
        {
            _log.Information($"EDC ACK Start Timeout ({seconds}) Sec.");
            remainingACKTimeout = seconds;
            timeoutEDCACK.Start();
        }

        /// <summary>
        /// Logs only if the timer was running, so repeated stops stay quiet. It always resets the
        /// counter to 0.
        /// </summary>
        public void StopEDCACKTimeout()
        {
            if (timeoutEDCACK.IsEnabled)
            {
                _log.Information("EDC ACK Stop Timeout.\n");
            }
            timeoutEDCACK.Stop();
            remainingACKTimeout = 0;
        }

        /// <summary>
        /// Decrements the counter until it reaches 0, then gives up waiting for the terminal's
        /// acknowledgement.
        /// </summary>
        private void TimeoutEDCACK_Tick(object sender, EventArgs e)
        {
            if (remainingACKTimeout > 0)
            {
                remainingACKTimeout--;
            }
            else
            {
                // HideLoading also stops the request timer, so a missing acknowledgement ends the
                // whole attempt.
                HideLoading();
                StopEDCACKTimeout();
                Utility.Instance.ShowAlertDialogAsync("ไม่มีการตอบกลับจากเครื่อง EDC", "", "", CANCEL_BILL_DIALOG_HOST);
            }
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        /// <summary>
        /// Every path that clears the spinner also cancels the request countdown through
        /// StopEDCTimeout.
        /// </summary>
        private void HideLoading()
        {
            isLoading = false;
            StopEDCTimeout();
        }

        public bool IsShowingConfirmClose { get; set; }
        public event Action<IDialogResult> RequestClose;

        bool _isClosingDialog;

        /// <summary>
        /// Raises RequestClose at most once; after a successful call _isClosingDialog stays true,
        /// so later calls only log. If the invoke throws InvalidOperationException, the flag is
        /// reset and a single retry is queued on the application dispatcher at Background priority.
        /// </summary>
        protected void SafeRequestClose(IDialogResult dialogResult)
        {
            if (_isClosingDialog)
            {
                _log.Information($"SafeRequestClose skipped (already closing) => Result: {dialogResult?.Result}");
                return;
            }

            _isClosingDialog = true;
            try
            {
                RequestClose?.Invoke(dialogResult);
            }
            catch (InvalidOperationException ex)
            {
                _log.Information($"SafeRequestClose failed => retry after current close: {ex.Message}");
                _isClosingDialog = false;
                Application.Current.Dispatcher.BeginInvoke(new Action(() => RetryRequestClose(dialogResult)), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Makes the one queued retry. A second InvalidOperationException is logged and the flag is
        /// cleared, so a later SafeRequestClose can try again.
        /// </summary>
        private void RetryRequestClose(IDialogResult dialogResult)
        {
            if (_isClosingDialog)
                return;

            _isClosingDialog = true;
            try
            {
                RequestClose?.Invoke(dialogResult);
            }
            catch (InvalidOperationException ex)
            {
                _log.Information($"SafeRequestClose retry failed: {ex.Message}");
                _isClosingDialog = false;
            }
        }

        /// <summary>
        /// Only the "EDC" type does anything; any other value returns without showing a prompt. The
        /// spinner is hidden while the prompt is up.
        /// </summary>
        public void ShowConfirmCloseDialog(string type)
        {
            if (type.Equals("EDC"))
            {
                isLoading = false;
                Utility.Instance.ShowConfirmDialog("ยืนยันการปิดหน้าต่าง", "เมื่อปิดหน้าต่างนี้ จะยกเลิกคำสั่งบนเครื่อง EDC", "ยืนยัน", "ยกเลิก", CANCEL_BILL_DIALOG_HOST, async (result) =>
                {
                    IsShowingConfirmClose = false;
                    try
                    {
                        if (result)
                        {
                            try
                            {
                                // On confirm the request countdown stops, a cancel payload built
                                // for edcProvider goes to _activeEDCProvider with a 10-second ACK
                                // wait armed, and the dialog closes with Cancel right away without
                                // waiting for that acknowledgement.
                                _log.Information($"[Close-Audit] USER CONFIRMED close EDC (CancelBill) => sending Cancel, EDCReferenceCode: '{EDCReferenceCode}', remainingEDCTimeout: {remainingEDCTimeout}");
                                //On Cancel
                                StopEDCTimeout();
                                var cmdCancel = EDCHelper.Instance.GetCommunicationCancelPayload(edcProvider);
                                _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: Cancel, Payload: {cmdCancel}");
                                StartEDCACKTimeout(10); //EDC ACK Timeout : 10 Sec
                                EDCService.Instance.SendData(cmdCancel, _activeEDCProvider);


                                CanCloseDialogForEDC = true;
                                SafeRequestClose(new DialogResult(ButtonResult.Cancel));
                            }
                            catch (Exception ex)
                            {
                                // If sending fails, the error is logged and an alert is attempted;
                                // the alert itself may throw while the window closes, and the
                                // dialog is closed with Cancel either way.
                                _logError.Error(ex, ex.Message);
                                try
                                {
                                    await Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", CANCEL_BILL_DIALOG_HOST);
                                }
                                catch (Exception alertEx)
                                {
                                    _log.Information($"ShowAlertDialogAsync failed (window may be closing): {alertEx.Message}");
                                }
                                CanCloseDialogForEDC = true;
                                SafeRequestClose(new DialogResult(ButtonResult.Cancel));
                            }
                        }
                        else
                        {
                            // On decline the spinner comes back only if the request countdown
                            // still has time. Setting isLoading directly does not stop that timer,
                            // so it kept running during the prompt.
                            if (remainingEDCTimeout > 0)
                            {
                                ShowLoading();
                            }
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Catches an InvalidOperationException raised in the callback while the
                        // window is closing, and only logs it.
                        _log.Information($"ShowConfirmCloseDialog EDC callback ignored (window closing): {ex.Message}");
                    }
                });
            }
        }

        void DispatcherTimeoutEDCSendData()
        {
            // Same one-second Background timer as the ACK one, but counting remainingEDCTimeout.
            timeoutEDCSendData = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0), DispatcherPriority.Background, TimeoutEDCSendData_Tick, Dispatcher.CurrentDispatcher);
            timeoutEDCSendData.IsEnabled = false;
        }

        /// <summary>
        /// When the countdown reaches 0, HideLoading stops this timer and a timeout prompt asks the
        /// cashier to check the terminal. The callback is empty, so either button just dismisses
        /// it.
        /// </summary>
        private void TimeoutEDCSendData_Tick(object sender, EventArgs e)
        {
            if (remainingEDCTimeout > 0)
            {
                remainingEDCTimeout--;
            }
            else
            {
                HideLoading();
                Utility.Instance.ShowEDCConfirmDialogAsync("หมดเวลาการเชื่อมต่อ", "กรุณาตรวจสอบเครื่องรูดบัตร EDC ว่าชำระเงินสำเร็จหรือไม่", "กรอกข้อมูลเอง", "ปิด", "", CANCEL_BILL_DIALOG_HOST, (result) =>
                {
                });
            }
        }

        void DispatcherTimerEDCConnected()
        {
            // Polls every 5 seconds and is enabled at once.
            timerEDCConnected = new DispatcherTimer(new TimeSpan(0, 0, 0, 5, 0), DispatcherPriority.Background, EDCConnected_Tick, Dispatcher.CurrentDispatcher);
            timerEDCConnected.IsEnabled = true;
        }

        private void EDCConnected_Tick(object sender, EventArgs e)
        {
            // OnConfirmCancelBillForEDC reads this flag; while it is false, a non-Beam EDC void is
            // not sent.
            isEDCConnected = EDCService.Instance.isOpen();
        }

        /// <summary>
        /// Means the terminal accepted the command. Only the ACK countdown stops here; the request
        /// countdown keeps running until a reply or an error.
        /// </summary>
        void SerialPort_SendCommandSuccessEvent(bool success, ProviderType provider)
        {
            // Skip EDC events from other provider — prevents cross-provider timeout interference
            if (provider != _activeEDCProvider) return;

            _log.Information($"EDC Send command success.");
            StopEDCACKTimeout();
        }

        /// <summary>
        /// Logs every raw frame with no provider filter.
        /// </summary>
        void SerialPort_RawDataReceived(string hexString, ProviderType provider)
        {
            _log.Information($"EDC RawData(RX) => Provider: {provider}, Len: {hexString.Length}, Hex: {hexString}");
        }

        /// <summary>
        /// Extra approval rule for KBANK terminals whose model ReportsSaleCodeOnVoid. A reply
        /// counts as the void when its invoice number equals the voided trace number as integers;
        /// "000123" and "123" both parse to 123 and match. A missing or non-numeric value gives
        /// false.
        /// </summary>
        private bool IsVoidApprovedWithSaleCode(EDCResponse response)
        {
            if (edcProvider != ProviderType.KBANK || !edcModel.ReportsSaleCodeOnVoid())
                return false;

            string voidedTraceNumber = InputSegmentDetailType?.trace_number;
            string resultTraceNumber = response.data?.invoice_number;
            bool accepted = int.TryParse(resultTraceNumber, out int actual) &&
                            int.TryParse(voidedTraceNumber, out int expected) && actual == expected;
            _log.Information($"EDC DataReceived => {edcModel} void reply TransactionCode: {response.transactionCode}, Invoice: {resultTraceNumber}, Voided TraceNo: {voidedTraceNumber}, Accepted: {accepted}");
            return accepted;
        }

        /// <summary>
        /// Filters by provider, then sends "06" back to the terminal on the event's thread before
        /// parsing anything. Dispatcher.Invoke then runs the handling on the UI thread and blocks
        /// the caller until it finishes.
        /// </summary>
        void SerialPort_DataReceived(EDCDataReceived payload)
        {
            // Skip EDC events from other provider
            if (payload.provider != _activeEDCProvider) return;

            string result = payload.hexString;
            _log.Information($"EDC DataReceived => Result: {result}");
            EDCService.Instance.SendData("06", _activeEDCProvider);

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Runs first so the spinner and request countdown are cleared whatever the
                // outcome.
                HideLoading();
                try
                {
                    // The reply ends the pending state, so closing is allowed again even if the
                    // void failed.
                    CanCloseDialogForEDC = true;
                    EDCResponse response = EDCHelper.Instance.GetResponseMessage(payload, edcProvider);
                    _log.Information($"EDC DataReceived => ResponseCode: {response.responseCode}, ResponseText: {response.responseText}, TransactionCode: {response.transactionCode}");
                    if (response.success)
                    {
                        _log.Information($"EDC DataReceived => Reference: {response.data?.reference}");

                        // KBANK replies carry the transaction code directly; for other providers
                        // the helper derives it from the transaction type, payment type and card
                        // issuer fields.
                        var transactionCode = edcProvider == ProviderType.KBANK ? response.transactionCode : EDCHelper.Instance.GetTransactionCodeForKTC(response.data.transaction_type, response.data.payment_type, response.data.card_issuer_name);
                        // Code "26", or a KBANK sale-code reply whose invoice matches the voided
                        // trace, counts as an approved void.
                        if (transactionCode.Equals("26") || IsVoidApprovedWithSaleCode(response))
                        {
                            DialogParameters parameters = new DialogParameters();
                            parameters.Add("Note", Note);
                            parameters.Add("PaymentSegmentDetail", InputSegmentDetailType);
                            // Sends a notification only when the flag, the token and the loaded
                            // shop are all present. The tax-invoice message wins when both inputs
                            // are set.
                            if (isNotifyLineWhenCancel && !string.IsNullOrWhiteSpace(LineNotifyToken) && ShopSetting != null)
                            {
                                if (TaxInvoiceInput != null)
                                {
                                    Utility.Instance.SendNotify(ShopSetting.notification_name, "มีการยกเลิกใบแจ้งหนี้ #" + TaxInvoiceInput.code + " หมายเหตุ " + Note, LineNotifyToken, ShopSetting.name);
                                }
                                else if (TransactionInput != null)
                                {
                                    Utility.Instance.SendNotify(ShopSetting.notification_name, "มีการยกเลิกการขาย #" + TransactionInput.reference_tax_invoice_abbreviate?.code + " คืนเงิน " + Utility.Instance.DisplayCurrencyType(TransactionInput.grand_total, DisplayCurrencyType.symbol) + " หมายเหตุ " + Note, LineNotifyToken, ShopSetting.name);
                                }
                            }
                            // Closes with OK and the note plus segment; subclasses can override
                            // what happens on approval.
                            OnEDCVoidApproved(parameters);
                        }
                        else
                        {
                            // A successful reply with any other code leaves the dialog open and
                            // shows that code.
                            Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "Transaction Code: " + response.transactionCode, "", CANCEL_BILL_DIALOG_HOST);
                        }
                    }
                    else
                    {
                        // Declined ("ND"), no-batch ("NB") and other errors all show the
                        // terminal's message; the branches differ only in what they log.
                        if (!string.IsNullOrWhiteSpace(response.responseCode) && response.responseCode.Equals("ND"))
                        {
                            _log.Information($"EDC DataReceived => Declined: {response.message}");
                            Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), response.message, "", CANCEL_BILL_DIALOG_HOST);
                        }
                        else if (!string.IsNullOrWhiteSpace(response.responseCode) && response.responseCode.Equals("NB")) //No Batch found
                        {
                            _log.Information($"EDC DataReceived => NoBatch: {response.message}");
                            Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), response.message, "", CANCEL_BILL_DIALOG_HOST);
                        }
                        else //Error
                        {
                            _log.Information($"EDC DataReceived => Error: {response.message}");
                            Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), response.message, "", CANCEL_BILL_DIALOG_HOST);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If parsing or handling throws, the exception text becomes the alert title
                    // and the raw hex reply becomes its body.
                    _logError.Error(ex, $"EDC DataReceived => Exception: {ex.Message}");
                    Utility.Instance.ShowAlertDialogAsync(ex.Message, result, "", CANCEL_BILL_DIALOG_HOST);
                }
            }));
        }

        /// <summary>
        /// The terminal reports it is busy with another job; the spinner and request countdown are
        /// cleared and the cashier is told to finish on the device.
        /// </summary>
        void SerialPort_EDCBusyReceived(string error, ProviderType provider)
        {
            // Skip EDC events from other provider
            if (provider != _activeEDCProvider) return;

            _log.Information($"EDC EDCBusyReceived => {error}");
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                HideLoading();
                try
                {
                    Utility.Instance.ShowAlertDialogAsync(error, "กรุณาทำรายการที่เครื่องรูดบัตร EDC ให้เรียบร้อย!!", "", CANCEL_BILL_DIALOG_HOST);
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, $"EDC EDCBusyReceived => Exception: {ex.Message}");
                    Utility.Instance.ShowAlertDialogAsync(ex.Message, error, "", CANCEL_BILL_DIALOG_HOST);
                }
            }));
        }

        /// <summary>
        /// This event carries no provider, so errors from any terminal clear this dialog's spinner
        /// and show an alert.
        /// </summary>
        void SerialPort_ErrorReceived(string error)
        {
            _log.Information($"EDC ErrorReceived => {error}");
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                HideLoading();
                try
                {
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), error, "", CANCEL_BILL_DIALOG_HOST);
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, $"EDC ErrorReceived => Exception: {ex.Message}");
                    Utility.Instance.ShowAlertDialogAsync(ex.Message, error, "", CANCEL_BILL_DIALOG_HOST);
                }
            }));
        }

        /// <summary>
        /// Logged to the JSON error log first, then shown on the UI thread. Like ErrorReceived, it
        /// has no provider filter.
        /// </summary>
        void SerialPort_ExceptionEvent(Exception ex)
        {
            _logError.Error(ex, $"EDC ExceptionEvent => {ex.Message}");
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                HideLoading();
                try
                {
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", CANCEL_BILL_DIALOG_HOST);
                }
                catch (Exception alertEx)
                {
                    _logError.Error(alertEx, $"EDC ErrorReceived => Exception: {alertEx.Message}");
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), alertEx.Message, "", CANCEL_BILL_DIALOG_HOST);
                }
            }));
        }

        /// <summary>
        /// When true, Beam QR bills show a manual-refund notice on open and need a confirm before
        /// cancelling; subclasses can return false to skip both.
        /// </summary>
        protected virtual bool ShowsBeamQrManualRefundNotice => true;

        /// <summary>
        /// Hook for a successful device or Beam void; this base version closes with OK and the
        /// given parameters.
        /// </summary>
        protected virtual void OnEDCVoidApproved(DialogParameters parameters)
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }

        /// <summary>
        /// Enter bypasses the command's can-execute check, so the same non-blank note test is
        /// repeated here. It always runs the manual path, never the EDC one.
        /// </summary>
        private void KeyDownEventHandler(KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(Note))
            {
                OnConfirmCancelBill();
            }
        }

        /// <summary>
        /// async void started from OnDialogOpened without awaiting, so ShopSetting can still be
        /// null when a confirm runs; in that case the notification is skipped. On failure it waits
        /// 300 ms before alerting.
        /// </summary>
        private async void loadData()
        {
            try
            {
                ShopSetting = await _repository.LoadShopAsync(true, true, false);
            }
            catch (Exception e)
            {
                await Task.Delay(300);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message, "", CANCEL_BILL_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Cancels through the terminal or Beam when the original payment was EDC; otherwise it
        /// closes with the note or does nothing.
        /// </summary>
        protected void OnConfirmCancelBillForEDC()
        {
            if (_isActionPerformed) return;
            _isActionPerformed = true;
            try
            {
                DialogParameters parameters = new DialogParameters();
                parameters.Add("Note", Note);
                if (!needSegmentPaymentDetail)
                {
                    // With no refund detail needed, only the note is returned.
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                }
                else
                {
                    // Builds the refund timestamp from today's local date at midnight plus the
                    // picked hour minus 7 and the picked minute, then formats it with a literal Z.
                    // A pick of 14:30 gives 07:30, and an hour of 3 rolls back to 20:00 on the
                    // previous day.
                    string dateStr = DateTime.Now.ToString("yyyy-MM-dd");
                    var date = DateTime.Parse(dateStr);
                    date = date.AddHours(this.SelectedHour - 7);
                    date = date.AddMinutes(this.SelectedMinute);
                    string refund_date = date.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", CultureInfo.CreateSpecificCulture("en-US"));
                    // With no segment passed in, a blank one is created to hold the timestamp.
                    if (InputSegmentDetailType == null)
                        InputSegmentDetailType = new SegmentDetail();
                    InputSegmentDetailType.timestamp = refund_date;

                    // KTC QR payments cannot be voided on the terminal. The cashier is told to
                    // pick cash, transfer or online, and the return still runs the finally that
                    // clears the guard.
                    if (IsKTCQRSegment(InputSegmentDetailType))
                    {
                        Utility.Instance.ShowAlertDialogAsync("กรุณาเลือกคืนเงินด้วยเงินสด โอน หรือออนไลน์", "", "", CANCEL_BILL_DIALOG_HOST);
                        return;
                    }
                    else
                    {
                        // A Beam payment stored as EDC is refunded through the cloud API. Provider
                        // and model are switched to BEAM, so replies from physical terminals are
                        // ignored meanwhile.
                        if (InputSegmentDetailType.pay_type == 9 && InputSegmentDetailType.IsBeamPayment())
                        {
                            // QR Beam bill: void via the Beam cloud API (no device).
                            isCloudVoid = true;
                            ShowLoading();
                            CanCloseDialogForEDC = false;
                            _activeEDCProvider = ProviderType.BEAM;
                            edcProvider = ProviderType.BEAM;
                            edcModel = EDCModelType.BEAM_BOLT_PLUS;
                            parameters.Add("PaymentSegmentDetail", InputSegmentDetailType);
                            // ProcessBeamVoid is async void, so this method returns and clears
                            // _isActionPerformed before the refund finishes. Only the spinner and
                            // CanCloseDialogForEDC mark it as pending.
                            ProcessBeamVoid(parameters);
                        }
                        else if (isEDCConnected && InputSegmentDetailType.pay_type == 9)
                        {
                            isCloudVoid = false;
                            ShowLoading();
                            CanCloseDialogForEDC = false;

                            EDCPayment edcPayment = InputSegmentDetailType.edc_detail;
                            // A stored provider name is parsed, and unknown names fall back to
                            // KBANK. The model comes from the stored edc_model, or else from the
                            // default for that provider.
                            if (edcPayment != null && !string.IsNullOrWhiteSpace(edcPayment.provider_name))
                            {
                                _activeEDCProvider = Enum.TryParse<ProviderType>(edcPayment.provider_name, out var parsedProvider)
                                    ? parsedProvider
                                    : ProviderType.KBANK;
                                edcModel = !string.IsNullOrWhiteSpace(edcPayment.edc_model) && Enum.TryParse<EDCModelType>(edcPayment.edc_model, out var parsedModel)
                                    ? parsedModel
                                    : (_activeEDCProvider == ProviderType.KBANK ? EDCModelType.DIGIO_A80 : GetKTCEDCModel());
                            }
                            else
                            {
                                // With no provider name, an _id ending in "_ktc" marks KTC and
                                // anything else is KBANK. The KBANK model then comes from the
                                // integer in the EDCModel setting, or DIGIO_A80 when that setting
                                // is blank.
                                _activeEDCProvider = edcPayment != null && edcPayment._id != null && edcPayment._id.EndsWith("_ktc")
                                    ? ProviderType.KTC
                                    : ProviderType.KBANK;
                                edcModel = _activeEDCProvider == ProviderType.KBANK
                                    ? (!string.IsNullOrWhiteSpace(SolveNorettings.EDCModel) ? (EDCModelType)int.Parse(SolveNorettings.EDCModel) : EDCModelType.DIGIO_A80)
                                    : GetKTCEDCModel();
                            }
                            // Kept equal to the active provider so the reply is parsed by the same
                            // provider's rules.
                            edcProvider = _activeEDCProvider;

                            // Both countdowns are armed before sending, so an immediate reply
                            // finds them running and stops them.
                            StartEDCTimeout(GetEDCTimeoutRequest(_activeEDCProvider)); // EDC Request Timeout
                            StartEDCACKTimeout(10); // EDC ACK Timeout : 10 Sec

                            // The original sale's trace number and merchant id go into the void
                            // payload; IsVoidApprovedWithSaleCode later compares the reply's
                            // invoice number against this trace number.
                            string traceNumber = InputSegmentDetailType.trace_number;
                            string merchantId = InputSegmentDetailType.merchant_id;

                            //EDC
                            var (cmdVoid, edcTransactionUniqueID) = EDCHelper.Instance.GenerateVoidPayload(traceNumber, merchantId, _activeEDCProvider);
                            _log.Information($"EDC SendData => Provider: {_activeEDCProvider}, PayType: Void, Reference: , UniqueID: " + edcTransactionUniqueID + $", Payload: {cmdVoid}");
                            // The result comes back later through SerialPort_DataReceived, which
                            // closes the dialog or shows an error.
                            EDCService.Instance.SendData(cmdVoid, _activeEDCProvider);
                        }
                    }
                }
            }
            finally { _isActionPerformed = false; }
        }

        /// <summary>
        /// True only when edc_detail exists, the provider is KTC and the type is exactly
        /// "promptpay" or "qr_credit_card". KTC is read from the provider name ignoring case, or
        /// from an _id ending in "_ktc" when the name is blank. For example, provider_name "ktc"
        /// with type "promptpay" gives true, while provider "KBANK" gives false.
        /// </summary>
        public static bool IsKTCQRSegment(SegmentDetail segment)
        {
            EDCPayment edcPayment = segment?.edc_detail;
            if (edcPayment == null)
                return false;

            bool isKtc = !string.IsNullOrWhiteSpace(edcPayment.provider_name)
                ? edcPayment.provider_name.Equals(ProviderType.KTC.ToString(), StringComparison.OrdinalIgnoreCase)
                : !string.IsNullOrWhiteSpace(edcPayment._id) && edcPayment._id.EndsWith("_ktc");
            return isKtc && ("promptpay".Equals(edcPayment.type) || "qr_credit_card".Equals(edcPayment.type));
        }

        /// <summary>
        /// Fills the manual refund channels. Cash is always added; Transfer only when at least one
        /// bank account is stored and Online only when an online payment method is stored.
        /// PaymentReturntList and InputSegmentDetailType must already be set.
        /// </summary>
        private void AddManualPaymentReturnChannels()
        {
            PaymentReturntList.Add(new ContentModeProductData() { name = "Cash", value = "1", description = "เงินสด" });

            // Bank accounts and online payment methods come from the local Realm store through
            // RealmManager.
            var banks = _realmManager.GetBankAccountAll();
            BankAccountList = new ObservableCollection<BankAccount>(banks);
            if (BankAccountList?.Count > 0)
            {
                // Preselect the bank account that was used on the original transaction.
                var preSelectedBank = BankAccountList.Where(item => item._id.Equals(InputSegmentDetailType.bank_id)).FirstOrDefault();
                SelectedBankAccount = preSelectedBank ?? BankAccountList[0];
                PaymentReturntList.Add(new ContentModeProductData() { name = "Transfer", value = "3", description = "โอน" });
            }

            var onlines = _realmManager.GetOnlinePaymentAll();
            OnlinePaymentList = new ObservableCollection<OnlinePayment>(onlines);
            if (OnlinePaymentList?.Count > 0)
            {
                // Preselects the online method used on the original payment, or else the first
                // one.
                var preSelectedOnline = OnlinePaymentList.Where(item => item._id.Equals(InputSegmentDetailType.online_pay_id)).FirstOrDefault();
                SelectedOnlinePayment = preSelectedOnline ?? OnlinePaymentList[0];
                PaymentReturntList.Add(new ContentModeProductData() { name = "Online", value = "6", description = "ออนไลน์" });
            }

            // Preselects the channel whose value matches the original pay_type. With pay_type 3
            // and stored banks it picks Transfer; pay_type 9 or 15 has no match and falls back to
            // Cash at index 0.
            int originalIndex = PaymentReturntList.FindIndex(item => item.value.Equals($"{InputSegmentDetailType.pay_type}"));
            SelectedPaymentReturn = originalIndex > -1 ? PaymentReturntList[originalIndex] : PaymentReturntList[0];
        }

        /// <summary>
        /// Refunds the Beam charge whose id is stored in trace_number. A thrown exception clears
        /// the spinner, allows closing and shows the message.
        /// </summary>
        private async void ProcessBeamVoid(DialogParameters parameters)
        {
            string chargeId = InputSegmentDetailType.trace_number;

            _log.Information("Beam VOID => refunding charge: " + chargeId);

            BeamResult result = null;
            try
            {
                result = await BeamBoltService.Instance.RefundAsync(chargeId);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                HideLoading();
                CanCloseDialogForEDC = true;
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", CANCEL_BILL_DIALOG_HOST);
                return;
            }

            if (result == null) return;

            // Runs only for a non-null result, so the pending state ends here on every reply.
            HideLoading();
            CanCloseDialogForEDC = true;

            // Approved closes the dialog through OnEDCVoidApproved. An unknown result or a failure
            // shows an alert and leaves the dialog open, so the cashier can check Beam before
            // trying again.
            if (result.Approved)
            {
                _log.Information("Beam VOID succeeded => refund: " + result.RefundId);
                OnEDCVoidApproved(parameters);
            }
            else if (result.ResultUnknown)
            {
                _log.Information("Beam VOID result unknown => " + result.Message);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("EDCBeamResultUnknown"), result.Message, "", CANCEL_BILL_DIALOG_HOST);
            }
            else
            {
                _log.Information("Beam VOID failed => Code: " + result.Code + ", Message: " + result.Message);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), result.Message, "", CANCEL_BILL_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Manual refund path: checks and fills the segment from the selected channel, optionally
        /// notifies, then closes with OK.
        /// </summary>
        void OnConfirmCancelBill()
        {
            if (_isActionPerformed) return;
            _isActionPerformed = true;
            try
            {
                DialogParameters parameters = new DialogParameters();
                parameters.Add("Note", Note);
                if (!needSegmentPaymentDetail)
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                }
                else
                {
                    // For Beam QR bills (pay_type 15) the cashier first confirms the money was
                    // returned in Beam by hand. Confirming sets the flag and calls this method
                    // again from the callback, after the first call's finally has cleared the
                    // guard.
                    if (ShowsBeamQrManualRefundNotice && !_beamManualRefundConfirmed
                        && InputSegmentDetailType != null && InputSegmentDetailType.pay_type == 15)
                    {
                        // The reference number is captured only for the warning log written after
                        // confirmation.
                        var beamChargeId = InputSegmentDetailType.reference_number;
                        Utility.Instance.ShowConfirmDialog("", Extensions.StringExtenstions.Translate("BeamQrManualRefundConfirm"), Extensions.StringExtenstions.Translate("Confirm"), Extensions.StringExtenstions.Translate("Cancel"), CANCEL_BILL_DIALOG_HOST, (confirmed) =>
                        {
                            if (!confirmed) return;
                            Log.Warning("QR Beam bill cancelled, cashier confirmed the money was returned in Beam manually => chargeId: " + beamChargeId);
                            _beamManualRefundConfirmed = true;
                            OnConfirmCancelBill();
                        });
                        return;
                    }

                    // Same timestamp rule as the EDC path: the picked time minus 7 hours, written
                    // with a Z suffix.
                    string dateStr = DateTime.Now.ToString("yyyy-MM-dd");
                    var date = DateTime.Parse(dateStr);
                    date = date.AddHours(this.SelectedHour - 7);
                    date = date.AddMinutes(this.SelectedMinute);
                    string refund_date = date.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", CultureInfo.CreateSpecificCulture("en-US"));
                    if (InputSegmentDetailType == null)
                        InputSegmentDetailType = new SegmentDetail();
                    InputSegmentDetailType.timestamp = refund_date;

                    // For KBank online pay (11), the original transaction's reference number and
                    // note are copied in, taken from the tax invoice's transaction when one is
                    // set.
                    if (InputSegmentDetailType.pay_type == 11) //Kbank only: Online Pay and kbank online
                    {
                        var segmentDetailInput = TaxInvoiceInput != null ? TaxInvoiceInput.transaction?.segment_detail_type : TransactionInput?.segment_detail_type;
                        InputSegmentDetailType.reference_number = segmentDetailInput?.reference_number;
                        InputSegmentDetailType.note = segmentDetailInput?.note;
                    }

                    // The placeholder set in OnDialogOpened has an empty name, so this blocks
                    // closing until a real channel is picked.
                    if (string.IsNullOrEmpty(SelectedPaymentReturn?.name))
                    {
                        Utility.Instance.ShowAlertDialogAsync("กรุณาเลือกช่องทางการคืนเงิน", "", "", CANCEL_BILL_DIALOG_HOST);
                        return;
                    }

                    // Only Cash, Transfer and Online change pay_type; QR (Kbank), FoodDelivery,
                    // Debit, Credit and EDC keep the original pay_type.
                    if ("Cash".Equals(SelectedPaymentReturn.name))
                    {
                        InputSegmentDetailType.pay_type = 1;
                    }
                    else if ("Transfer".Equals(SelectedPaymentReturn.name))
                    {
                        // Transfer needs a bank account; its details are copied into a new
                        // BankDetail and its id into bank_id.
                        if (SelectedBankAccount == null)
                        {
                            Utility.Instance.ShowAlertDialogAsync("กรุณาเลือกบัญชีธนาคาร", "", "", CANCEL_BILL_DIALOG_HOST);
                            return;
                        }
                        InputSegmentDetailType.pay_type = 3;
                        var bankDetail = new BankDetail()
                        {
                            _id = SelectedBankAccount._id,
                            account_number = SelectedBankAccount.account_number,
                            bank_id = SelectedBankAccount.bank_id,
                            prompt_pay_number = SelectedBankAccount.prompt_pay_number
                        };
                        InputSegmentDetailType.bank_detail = bankDetail;
                        InputSegmentDetailType.bank_id = SelectedBankAccount._id;
                    }
                    else if ("Online".Equals(SelectedPaymentReturn.name))
                    {
                        // Online needs a selected method, which is stored both as the detail
                        // object and as its id.
                        if (SelectedOnlinePayment == null)
                        {
                            Utility.Instance.ShowAlertDialogAsync("กรุณาเลือกช่องทางชำระเงินออนไลน์", "", "", CANCEL_BILL_DIALOG_HOST);
                            return;
                        }
                        InputSegmentDetailType.pay_type = 6;
                        InputSegmentDetailType.online_pay_detail = SelectedOnlinePayment;
                        InputSegmentDetailType.online_pay_id = SelectedOnlinePayment._id;
                    }
                    // The refund price is always overwritten with the full grand total of the tax
                    // invoice's transaction, or of the sale when there is no tax invoice.
                    InputSegmentDetailType.price = TaxInvoiceInput != null ? TaxInvoiceInput.transaction.grand_total : TransactionInput.grand_total;
                    parameters.Add("PaymentSegmentDetail", InputSegmentDetailType);
                    if (isNotifyLineWhenCancel && !string.IsNullOrWhiteSpace(LineNotifyToken) && ShopSetting != null)
                    {
                        if (TaxInvoiceInput != null)
                        {
                            Utility.Instance.SendNotify(ShopSetting.notification_name, "มีการยกเลิกใบแจ้งหนี้ #" + TaxInvoiceInput.code + " หมายเหตุ " + Note, LineNotifyToken, ShopSetting.name);
                        }
                        else if (TransactionInput != null)
                        {
                            Utility.Instance.SendNotify(ShopSetting.notification_name, "มีการยกเลิกการขาย #" + TransactionInput.reference_tax_invoice_abbreviate?.code + " คืนเงิน " + Utility.Instance.DisplayCurrencyType(TransactionInput.grand_total, DisplayCurrencyType.symbol) + " หมายเหตุ " + Note, LineNotifyToken, ShopSetting.name);
                        }
                    }
                    // Closes directly with OK and the note plus segment; the caller performs the
                    // actual cancellation.
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                }
            }
            finally { _isActionPerformed = false; }
        }

        /// <summary>
        /// Sets the seconds left, then starts the one-second countdown; TimeoutEDCSendData_Tick
        /// raises the timeout prompt when it reaches 0.
        /// </summary>
        public void StartEDCTimeout(int seconds)
        {
            _log.Information($"EDC Start Timeout ({seconds}) Sec.");
            remainingEDCTimeout = seconds;
            timeoutEDCSendData.Start();
        }

        /// <summary>
        /// Logs only if the timer was running, and always resets the counter to 0.
        /// </summary>
        public void StopEDCTimeout()
        {
            if (timeoutEDCSendData.IsEnabled)
            {
                _log.Information("EDC Stop Timeout.\n");
            }
            timeoutEDCSendData.Stop();
            remainingEDCTimeout = 0;
        }

        /// <summary>
        /// Sends one App Center navigation event each time the dialog opens.
        /// </summary>
        static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("CancelBillDialogView", new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            });
        }

        /// <summary>
        /// Reads the KTC model from the extra settings; a numeric string is cast to EDCModelType,
        /// and a missing, blank or non-numeric value gives DIGIO_A80.
        /// </summary>
        private EDCModelType GetKTCEDCModel()
        {
            var ktcSettings = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;
            return ktcSettings != null && !string.IsNullOrWhiteSpace(ktcSettings.model) && int.TryParse(ktcSettings.model, out var model)
                ? (EDCModelType)model
                : EDCModelType.DIGIO_A80;
        }

        /// <summary>
        /// KTC uses its own timeout when that setting parses to a positive number; "0" or blank
        /// falls back to the global EDCTimeoutRequest, which int.Parse reads and which throws on
        /// non-numeric text.
        /// </summary>
        private int GetEDCTimeoutRequest(ProviderType provider)
        {
            if (provider == ProviderType.KTC)
            {
                var ktcSettings = SolveNorettings.ExtraSettingsObj?.ktcEDCSettings;
                if (ktcSettings != null && int.TryParse(ktcSettings.timeoutRequest, out var timeout) && timeout > 0)
                    return timeout;
            }
            return int.Parse(SolveNorettings.EDCTimeoutRequest);
        }

        /// <summary>
        /// Prism asks this before closing; it always allows the close.
        /// </summary>
        public bool CanCloseDialog() => true;
        /// <summary>
        /// Detaches all six EDC handlers from the singleton; a new delegate for the same instance
        /// and method compares equal, so each removal finds the handler added in the constructor.
        /// The request countdown is also stopped.
        /// </summary>
        public virtual void OnDialogClosed()
        {
            EDCService.Instance.SendCommandSuccessEvent -= new Action<bool, ProviderType>(this.SerialPort_SendCommandSuccessEvent);
            EDCService.Instance.DataReceived -= new Action<EDCDataReceived>(this.SerialPort_DataReceived);
            EDCService.Instance.RawDataReceived -= new Action<string, ProviderType>(this.SerialPort_RawDataReceived);
            EDCService.Instance.EDCBusyReceived -= new Action<string, ProviderType>(this.SerialPort_EDCBusyReceived);
            EDCService.Instance.ErrorReceived -= new Action<string>(this.SerialPort_ErrorReceived);
            EDCService.Instance.ExceptionEvent -= new Action<Exception>(this.SerialPort_ExceptionEvent);
            StopEDCTimeout();
        }
        /// <summary>
        /// Reads the parameters and builds all state that the confirm commands rely on. It must run
        /// before either command.
        /// </summary>
        public virtual void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");
            SolveNorettings = Utility.Instance.SolveNorettings;
            isEDCConnected = EDCService.Instance.isOpen();
            // Starts from KBANK and the model in the EDCModel setting; the void paths replace
            // these from the segment's edc_detail.
            edcProvider = ProviderType.KBANK;
            edcModel = !string.IsNullOrWhiteSpace(SolveNorettings.EDCModel) ? (EDCModelType)int.Parse(SolveNorettings.EDCModel) : EDCModelType.DIGIO_A80;
            _activeEDCProvider = edcProvider;

            // The note, title and other optional values are read only when their keys are present.
            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }
            // The segment is read only together with NeedSegmentPaymentDetail; without that key it
            // stays null and no refund channels are built.
            if (parameters.ContainsKey("NeedSegmentPaymentDetail"))
            {
                needSegmentPaymentDetail = parameters.GetValue<bool>("NeedSegmentPaymentDetail");
                InputSegmentDetailType = parameters.GetValue<SegmentDetail>("InputSegmentDetailType");
            }
            if (parameters.ContainsKey("LineNotifyToken"))
            {
                LineNotifyToken = parameters.GetValue<string>("LineNotifyToken");
            }
            if (parameters.ContainsKey("isNotifyLineWhenCancel"))
            {
                isNotifyLineWhenCancel = parameters.GetValue<bool>("isNotifyLineWhenCancel");
            }
            if (parameters.ContainsKey("Transaction"))
            {
                TransactionInput = parameters.GetValue<TransactionHistory>("Transaction");
            }
            if (parameters.ContainsKey("TaxInvoice"))
            {
                TaxInvoiceInput = parameters.GetValue<TaxInvoiceUsingTransactionHistory>("TaxInvoice");
            }

            // Uses the segment price when positive, else the tax invoice transaction total, else
            // the sale total, else 0. For example, price 0, no tax invoice and a sale total of 250
            // give 250.
            VoidAmount = InputSegmentDetailType != null && InputSegmentDetailType.price > 0d
                ? InputSegmentDetailType.price
                : TaxInvoiceInput == null ? TransactionInput?.grand_total ?? 0d : TaxInvoiceInput.transaction?.grand_total ?? 0d;
            // A device void is possible only for segments with EDC details that are not KTC QR.
            isEDCVoidSupported = InputSegmentDetailType != null && InputSegmentDetailType.edc_detail != null && !IsKTCQRSegment(InputSegmentDetailType);

            // Empty placeholder so the manual confirm refuses to close until a real channel is
            // chosen.
            SelectedPaymentReturn = new ContentModeProductData() { name = "", value = "" };
            if (needSegmentPaymentDetail)
            {
                PaymentReturntList = new List<ContentModeProductData>();
                int intervalSeconds;
                // Builds the refund channels for the original pay_type; an unlisted type leaves
                // the list empty with the placeholder selected.
                switch (InputSegmentDetailType.pay_type)
                {
                    case 1: //Cash
                    case 3: //Transfer
                    case 4: //Credit and Debit
                    case 6: //Online Pay
                    case 11: // Kbank Only
                        // KBank QR (11) may be refunded only back through QR on the same day. The
                        // reference_number must contain an underscore, and its second
                        // underscore-separated part must parse as a date.
                        if (InputSegmentDetailType.pay_type == 11) // Kbank only: Online Pay
                        {
                            // Today's cutoff is built as 16:00 with a Z suffix, which
                            // DateTime.Parse turns into local time.
                            string dateNowStr = DateTime.Now.ToString("yyyy-MM-dd 16:00:00.000Z");
                            DateTime dateNow = DateTime.Parse(dateNowStr); //now
                            string refundDateStr = InputSegmentDetailType.reference_number;
                            var noteStr = InputSegmentDetailType.note?.ToLower() ?? "";
                            string[] refundDateArray = refundDateStr.Split('_');
                            string dateStr = refundDateArray[1];
                            var refundDate = DateTime.Parse(dateStr); //timestamp
                            bool isToday = dateNow.Date == refundDate.Date;
                            // Holds the whole minutes from the payment time to the cutoff; a
                            // positive value means the payment was made before the cutoff.
                            intervalSeconds = (int)(dateNow - refundDate).TotalMinutes;
                            // Same date, before the cutoff, and a note not starting with "api"
                            // leaves QR (Kbank) as the only choice. Otherwise the code falls
                            // through to the manual channels.
                            if (isToday && intervalSeconds > 0 && !noteStr.StartsWith("api")) // same day and not api
                            {
                                PaymentReturntList.Add(new ContentModeProductData() { name = "QR (Kbank)", value = "11", description = "QR (Kbank)" });
                                SelectedPaymentReturn = PaymentReturntList[0];
                                break;
                            }
                        }
                        // Cash, transfer, card, online, and KBank QR that misses the same-day rule
                        // all get the manual channels.
                        AddManualPaymentReturnChannels();
                        break;
                    // Food delivery, debit and credit each get a single fixed channel that keeps
                    // their pay_type.
                    case 12: //Food delivery
                        {
                            PaymentReturntList.Add(new ContentModeProductData() { name = "FoodDelivery", value = "12", description = "เดลิเวอรี่" });
                            SelectedPaymentReturn = PaymentReturntList[0];
                        }
                        break;
                    case 5: //Debit
                        {
                            PaymentReturntList.Add(new ContentModeProductData() { name = "Debit", value = "5", description = "เดบิต" });
                            SelectedPaymentReturn = PaymentReturntList[0];
                        }
                        break;
                    case 2: //Credit
                        {
                            PaymentReturntList.Add(new ContentModeProductData() { name = "Credit", value = "2", description = "เครดิต" });
                            SelectedPaymentReturn = PaymentReturntList[0];
                        }
                        break;
                    // KTC QR payments cannot be voided on the terminal, so they get the manual
                    // channels; other EDC payments get the single EDC channel.
                    case 9: //EDC
                        if (IsKTCQRSegment(InputSegmentDetailType))
                        {
                            AddManualPaymentReturnChannels();
                            break;
                        }
                        {
                            PaymentReturntList.Add(new ContentModeProductData() { name = "EDC", value = "9", description = "EDC" });
                            SelectedPaymentReturn = PaymentReturntList[0];
                        }
                        break;
                    // Beam QR bills are refunded by hand, so they get the manual channels along
                    // with the notice and the confirm prompt.
                    case 15: //QR Beam
                        AddManualPaymentReturnChannels();
                        break;
                }
            }
            // Clearing the note raises a change, so both confirm commands re-evaluate to disabled.
            Note = "";
            // Not awaited; the shop record arrives while the dialog is already showing.
            loadData();
            // Queued at Background priority so the notice appears after the dialog has rendered;
            // it shows on every open of a Beam QR cancel.
            if (needSegmentPaymentDetail && ShowsBeamQrManualRefundNotice
                && InputSegmentDetailType != null && InputSegmentDetailType.pay_type == 15)
            {
                // Shown every time the cashier opens cancel on a Beam bill.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    Utility.Instance.ShowAlertDialogAsync("", Extensions.StringExtenstions.Translate("BeamQrRefundManualNotice"), "", CANCEL_BILL_DIALOG_HOST)), DispatcherPriority.Background);
            }
            SendTrackNavigateAnlytics();
        }
    }
}
