/*
 * Runs the bank QR payment flow and the card-terminal (EDC) timeouts inside the payment numpad
 * dialog. The constructor builds the loggers and commands, subscribes to the EDC service events,
 * and creates the dispatcher timers before anything can start them. QR state lives in
 * Utility.Instance (latestKbankAmount, latestKbankQRCode, latestKbankPartnerTxnUid), so it
 * outlasts a single dialog and lets a later generate call reuse a still-pending code.
 * OnGenerateQRCoreKbank either reuses that cache or cancels it and calls LoadQRCodeKbank, which
 * fills the cache and starts a one-second countdown. HandleInquiryQRCodeKbank polls the status
 * and, on PAID, OnSubmitQRCodeBkank closes the dialog with a payment segment. The EDC send and ACK
 * timers count seconds down the same way and, at zero, reset the loading state and alert the user.
 */
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Services;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Sentry.Infrastructure;
using Serilog;
using Serilog.Exceptions;
using Serilog.Sinks.File;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;
using static Prism.Regions.RegionManager;

namespace solbeto.ViewModels
{
    public partial class NumpadForCreditSaleViewModel : BindableBase, IDialogAware
    {
        DispatcherTimer debounceEvent = new DispatcherTimer();
        /// <summary>
        /// Falls back to an empty title when the translation lookup returns null.
        /// </summary>
        private string _title = StringExtenstions.Translate("PaymentTypeTitle") ?? "";
        private string _modeType = "CreditSale";
        private bool _isAllowMultipleChannel = true;
        /// <summary>
        /// Amounts are kept as text that starts at "0".
        /// </summary>
        private string _valueNumpad = "0";
        private string _displayNumber = "0";
        private string _displayCashNumber = "0";
        private string _valueCashNumpad = "0";
        private string _displayBankNumber = "0";
        private string _valueBankNumpad = "0";
        private string _displayOnlineNumber = "0";
        private string _valueOnlineNumpad = "0";
        private string _displayFoodDeliveryNumber = "0";
        private string _valueFoodDeliveryNumpad = "0";
        private string _displayCreditNumber = "0";
        private string _valueCreditNumpad = "0";
        private string _displayEDCNumber = "0";
        private string _valueEDCNumpad = "0";
        private ObservableCollection<SegmentDetail> _onlinePaymentSegmentList = new ObservableCollection<SegmentDetail>();
        private List<ExtraEDCPaymentOption> _allEDCPaymentOptions = new List<ExtraEDCPaymentOption>();
        private string _note = "";
        private string _edcReferenceCode = "";
        private string _edcUniqueID = "";
        private List<SegmentDetail> _segments = new List<SegmentDetail>();
        /// <summary>
        /// Set to false once a QR code is shown (LoadQRCodeKbank and the reuse path in
        /// OnGenerateQRCoreKbank), and set back to true on close and on a paid submit.
        /// </summary>
        private bool _canCloseDialogForQRKbank = true;
        private bool _canCloseDialogForEDC = true;
        /// <summary>
        /// Toasts appear in the bottom-left corner, offset 10 by 10, and each lasts 3 seconds, with
        /// at most 5 shown at a time. It reads Application.Current.MainWindow, so the view model
        /// must be created once the main window exists.
        /// </summary>
        private SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(Application.Current.MainWindow, Corner.BottomLeft, 10, 10);
            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(TimeSpan.FromSeconds(3), MaximumNotificationCount.FromCount(5));
            cfg.Dispatcher = Application.Current.Dispatcher;
        });
        private DispatcherTimer showPromtPayDT = new DispatcherTimer();
        private DispatcherTimer showOnlinePayDT = new DispatcherTimer();

        public NumpadForCreditSaleViewModel(IDialogService dialogService, IEventAggregator ea, IShopsRepository shopsRepository) : base()
        {
            // Both log files sit in the same folder under the local application data directory.
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\OBLAREX\Logs";
            // The general log rolls daily, keeps 14 files, caps each file at 1 GiB (1073741824
            // bytes) and opens them shared, so other loggers can write the same file.
            _log = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(folderPath, @"log.txt"), Serilog.Events.LogEventLevel.Verbose, shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14, fileSizeLimitBytes: 1073741824)
                .CreateLogger();
            // Errors go to a separate JSON log that includes exception details and keeps 7 daily
            // files.
            _logError = new LoggerConfiguration()
                .Enrich.WithExceptionDetails()
                .WriteTo.File(
                    new Serilog.Formatting.Json.JsonFormatter("\n\n", true), Path.Combine(folderPath, @"error.txt"), Serilog.Events.LogEventLevel.Verbose, shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7, fileSizeLimitBytes: 1073741824
                )
                .CreateLogger();
            _dialogService = dialogService;
            _ea = ea;
            _repository = shopsRepository;

            // Sets a process-wide flag on the Utility singleton. Nothing in this file resets it.
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = true;

            BaseBankAccountList = new List<BankAccount>();
            BankAccountList = new ObservableCollection<BankAccount>();
            OnlinePaymentList = new ObservableCollection<OnlinePayment>();
            CreditCardList = new ObservableCollection<CreditCard>();
            FoodDeliveryList = new ObservableCollection<FoodDelivery>();

            // OnCanExecute guards submission. StartQRCodeKbankTimeout and StopQRCodeKbankTimeout
            // raise CanExecuteChanged so the button state follows the QR countdown.
            SubmitPaymentCommand = new DelegateCommand(OnSubmitPayment, OnCanExecute);
            CancelCommand = new DelegateCommand(OnCancel);

            ClickNumpadCommand = new DelegateCommand<string>(OnClickNumpad);
            ClickPriceCommand = new DelegateCommand<string>(OnClickPrice);
            RemoveNumpadCommand = new DelegateCommand(OnRemoveNumpad);
            ClearNumpadCommand = new DelegateCommand(OnClearNumpad);
            OpenCalendarCommand = new DelegateCommand(OnOpenCalendar);
            ClearCalendarCommand = new DelegateCommand(OnClearCalendar);
            ToggleViewMoreQRCodeCommand = new DelegateCommand(OnToggleViewMoreQRCode);
            KeyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler);
            SelectedTabsCommand = new DelegateCommand<string>(OnSelectedTabs);
            SubNumPadCommand = new DelegateCommand(OnSubNumPadCommand);
            CloseDialogCommand = new DelegateCommand(OnCloseDialog);
            AddNoteReceiptCommand = new DelegateCommand(() =>
            {
            });
            ToggleEnableMultiPaymentChannelCommand = new DelegateCommand(OnToggleEnableMultiPaymentChannelCommand);

            // Routes the singleton terminal connection's events to this instance's handlers.
            EDCService.Instance.SendCommandSuccessEvent += SerialPort_SendCommandSuccessEvent;
            EDCService.Instance.DataReceived += SerialPort_DataReceived;
            EDCService.Instance.RawDataReceived += SerialPort_RawDataReceived;
            EDCService.Instance.EDCBusyReceived += SerialPort_EDCBusyReceived;
            EDCService.Instance.ErrorReceived += SerialPort_ErrorReceived;
            EDCService.Instance.ExceptionEvent += SerialPort_ExceptionEvent;

            // Each helper creates its timer disabled. They must run here, before any Start or Stop
            // method touches the timer fields.
            DispatcherTimeoutEDCSendData();
            DispatcherTimeoutEDCACK();
            DispatcherTimerEDCConnected();
            DispatcherTimerQRCodeKbank();

            // The amount due is read lazily on each call. It uses DisplayBankNumber when multiple
            // channels are allowed and ValueNumpad otherwise, and returns 0 when the text does not
            // parse (for example "abc" gives 0).
            BeamQr = new BeamQrPanelViewModel(
                _repository,
                getAmountDue: () => double.TryParse(isAllowMultipleChannel ? DisplayBankNumber : ValueNumpad, out double v) ? v : 0,
                dialogHost: NUMPAD_FOR_CREATE_SALE_DIALOG_HOST,
                ea: _ea,
                verifier: new BeamChargeVerifier(_repository)
            );
            BeamQr.Paid += OnBeamQrPaid;
            BeamQr.QrDisplayChanged += OnBeamQrDisplayChanged;
        }

        /// <summary>
        /// Reads the terminal model from settings as an integer and casts it to EDCModelType. Any
        /// integer is accepted as-is. A null settings object, a blank model or a non-numeric model
        /// falls back to DIGIO_A80.
        /// </summary>
        private solbeto.EDCLib.Model.Enum.EDCModelType GetKTCEDCModel()
        {
            var kSettings = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;
            if (kSettings != null && !string.IsNullOrWhiteSpace(kSettings.model)
                && int.TryParse(kSettings.model, out int kModelInt))
            {
                return (solbeto.EDCLib.Model.Enum.EDCModelType)kModelInt;
            }
            return solbeto.EDCLib.Model.Enum.EDCModelType.DIGIO_A80;
        }

        /// <summary>
        /// A KTC provider uses its own timeoutRequest only when that value parses to a positive
        /// number, so "0" or "abc" falls through. Every other case parses the global
        /// EDCTimeoutRequest, which throws if that text is not an integer.
        /// </summary>
        private int GetEDCTimeoutRequest(solbeto.EDCLib.Model.Enum.ProviderType provider)
        {
            if (provider == solbeto.EDCLib.Model.Enum.ProviderType.KTC)
            {
                var kSettings = SolveNorettings.ExtraSettingsObj?.ktcEDCSettings;
                if (kSettings != null && int.TryParse(kSettings.timeoutRequest, out int kTimeout) && kTimeout > 0)
                {
                    return kTimeout;
                }
            }
            return int.Parse(SolveNorettings.EDCTimeoutRequest);
        }

        /// <summary>
        /// Cancels any pending QR transaction on the server before closing with Cancel. If anything
        /// throws, the dialog still closes with Cancel after the error is logged.
        /// </summary>
        private void OnCloseDialog()
        {
            try
            {
                string latestKbankPartnerTxnUid = Utility.Instance.latestKbankPartnerTxnUid;
                if (!string.IsNullOrWhiteSpace(latestKbankPartnerTxnUid))
                {
                    _log.Information("QR API Close Dialog => totalPaid: " + DisplayBankNumber + ", partnerTxnUid: " + latestKbankPartnerTxnUid);
                    _repository.CancelQRCodeKbank(latestKbankPartnerTxnUid);
                }

                CanCloseDialogForQRKbank = true;
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
        }

        /// <summary>
        /// A failure to cancel the old code is logged and swallowed so a new code is still
        /// requested. StopQRCodeKbankTimeout marks the QR as expired first. Because of that,
        /// OnGenerateQRCoreKbank does not cancel again when the amount differs, and when the amount
        /// matches it reuses the code only if inquiry still reports REQUESTED.
        /// </summary>
        private async void OnReGenerateQRCodeKbank()
        {
            try
            {
                var latestKbankPartnerTxnUid = Utility.Instance.latestKbankPartnerTxnUid;
                if (!string.IsNullOrWhiteSpace(latestKbankPartnerTxnUid))
                {
                    try
                    {
                        await _repository.CancelQRCodeKbank(latestKbankPartnerTxnUid);
                    }
                    catch (Exception ex)
                    {
                        _logError.Error(ex, ex.Message);
                    }
                }
                StopQRCodeKbankTimeout();
                OnGenerateQRCoreKbank();
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Creates the command on first access and reuses it afterwards.
        /// </summary>
        public DelegateCommand CopyRefKbankCodeCommand =>
            _copyRefKbankCodeCommand ?? (_copyRefKbankCodeCommand = new DelegateCommand(OnCopyRefKbankCode));

        /// <summary>
        /// LatestKbankQRCode holds the partner transaction uid (see LoadQRCodeKbank), so this
        /// copies that reference rather than the QR payload.
        /// </summary>
        void OnCopyRefKbankCode()
        {
            Clipboard.SetText(LatestKbankQRCode);
            notifier.ShowSuccess("คัดลอกสำเร็จ");
        }

        /// <summary>
        /// Asks the server for the status of the cached partner transaction and acts on the result.
        /// A null response does nothing.
        /// </summary>
        private async void HandleInquiryQRCodeKbank()
        {
            try
            {
                _log.Information("QR API Inquiry Start => totalPaid: " + DisplayBankNumber + ", partnerTxnUid: " + Utility.Instance.latestKbankPartnerTxnUid);
                isLoadingInquiry = true;
                InquiryQRCodeKbankData res = await _repository.InquiryQRCodeKbank(Utility.Instance.latestKbankPartnerTxnUid);
                // Counts only completed inquiries. A thrown call skips this line and goes to the
                // catch.
                inquiryQRCodeCounter += 1;
                isLoadingInquiry = false;
                if (res != null)
                {
                    string txnStatus = res.txnStatus;
                    string partnerTxnUid = res.partnerTxnUid;
                    string txnNo = res.txnNo;
                    _log.Information("QR API Inquiry Resp => status: " + txnStatus + ", txnNo: " + txnNo + ", totalPaid: " + DisplayBankNumber + ", partnerTxnUid: " + Utility.Instance.latestKbankPartnerTxnUid);
                    switch (txnStatus)
                    {
                        // Not yet paid: shows the still-unpaid amount. The cache is kept so the
                        // same code stays valid.
                        case "REQUESTED":
                            {
                                ShowAlertDialog("", "ยังไม่มีการชำระเงิน " + Utility.Instance.DisplayCurrencyType(double.Parse(DisplayBankNumber), Model.Enum.DisplayCurrencyType.none) + " บาท");
                                break;
                            }
                        // For EXPIRED, CANCELLED and VOIDED the cache is cleared before the alert.
                        // This makes the next generate call see a different amount (0) and request
                        // a fresh code.
                        case "EXPIRED":
                            {
                                ClearCacheQRCodeKbank();
                                ShowAlertDialog("", "QR Code หมดอายุ");
                                break;
                            }
                        case "CANCELLED":
                            {
                                ClearCacheQRCodeKbank();
                                ShowAlertDialog("", "QR Code ถูกยกเลิกไปแล้ว");
                                break;
                            }
                        case "VOIDED":
                            {
                                ClearCacheQRCodeKbank();
                                ShowAlertDialog("", "QR Code Voided");
                                break;
                            }
                        // Resets the counter and hands the bank transaction number on as the
                        // segment note.
                        case "PAID":
                            {
                                inquiryQRCodeCounter = 0;
                                OnSubmitQRCodeBkank(txnNo);
                                break;
                            }
                        // Any unrecognised status is ignored and leaves the state untouched.
                        default:
                            {
                                break;
                            }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Information("QR API Inquiry Error => msg: " + e.Message + ", totalPaid: " + DisplayBankNumber + ", partnerTxnUid: " + Utility.Instance.latestKbankPartnerTxnUid);
                _logError.Error(e, e.Message);

                // On a connection failure the cashier is told to check the customer's slip
                // directly, because the payment state is unknown.
                isLoadingInquiry = false;
                ShowAlertDialog("ไม่สามารถเชื่อมต่อได้", "กรุณาตรวจสอบสลิปลูกค้าโดยตรง ว่าชำระเงินสำเร็จหรือไม่");
            }
        }

        /// <summary>
        /// Builds a segment with pay_type 11 for the bank amount and closes the dialog with OK. The
        /// segment reads the partner uid from the cache, so it must be built before
        /// ClearCacheQRCodeKbank runs below.
        /// </summary>
        private void OnSubmitQRCodeBkank(string txnNo = "")
        {
            _log.Information("QR API Submit PAID => txnNo: " + txnNo + ", totalPaid: " + DisplayBankNumber + ", partnerTxnUid: " + Utility.Instance.latestKbankPartnerTxnUid);
            DialogParameters parameters = new DialogParameters();
            SegmentDetail segment = new SegmentDetail
            {
                pay_type = 11,
                price = double.Parse(DisplayBankNumber),
                timestamp = Utility.Instance.GetDateTimeCurrent(),
                reference_number = Utility.Instance.latestKbankPartnerTxnUid,
                note = txnNo
            };
            // Appends to Segments, so earlier channel payments in a multi-channel sale are
            // returned together with this one.
            Segments.Add(segment);
            parameters.Add("isMultiPaymentChannel", isMultiPaymentChannel);
            parameters.Add("SegmentDetailMulti", Segments);
            parameters.Add("SegmentDetail", segment);
            // The flag's value is boxed into the parameters here, so resetting it after
            // RequestClose does not change what the caller receives.
            parameters.Add("isExactPaid", isExactPaid);
            parameters.Add("orders", OrderProductList);
            ClearCacheQRCodeKbank();
            CanCloseDialogForQRKbank = true;
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
            isExactPaid = false;
        }

        /// <summary>
        /// Ticks once a second on the dispatcher of the creating thread, so it must be built on the
        /// UI thread. Created disabled.
        /// </summary>
        private void DispatcherTimerQRCodeKbank()
        {
            timerQRCodeKbank = new DispatcherTimer(
                new TimeSpan(0, 0, 0, 1), DispatcherPriority.Background,
                new EventHandler(QRCodeKbank_Tick), Dispatcher.CurrentDispatcher);
            timerQRCodeKbank.IsEnabled = false;
        }

        /// <summary>
        /// Starts the countdown and formats it as mm:ss. For example, 480 gives 480/60=8 and
        /// 480%60=0, shown as "08:00". Starting the timer before setting the remaining time is
        /// harmless, because ticks run on this same dispatcher thread. It also sends the QR and
        /// amount to the customer display and switches that display from PromptPay to the bank
        /// account image.
        /// </summary>
        public void StartQRCodeKbankTimeout(int timeout)
        {
            _log.Information(string.Format("QR API Start Timeout ({0}) Sec. => totalPaid: {1}, partnerTxnUid: {2}", timeout, DisplayBankNumber, Utility.Instance.latestKbankPartnerTxnUid));
            timerQRCodeKbank.Start();
            remainingQRCodeKbankTimeout = timeout;
            isQRCodeKbankExpire = false;
            string qrCodeKbankTimerMin = string.Format("{0}", remainingQRCodeKbankTimeout / 60).PadLeft(2, '0');
            string qrCodeKbankTimerSec = string.Format("{0}", remainingQRCodeKbankTimeout % 60).PadLeft(2, '0');
            QRCodeKbankTimer = qrCodeKbankTimerMin + ":" + qrCodeKbankTimerSec;
            PublishSOLVENORhowPromtPay(Utility.Instance.latestKbankQRCode, Utility.Instance.latestKbankAmount);
            OnShowBankAccountImageInCustomerDisplay(true);
            OnShowPromptPayInCustomerDisplay(false);
            SubmitPaymentCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Called by the tick at zero, by regeneration and by generate errors. It marks the QR as
        /// expired, which tells OnGenerateQRCoreKbank that no cancel is needed. It also restores
        /// PromptPay on the customer display. The log line is written only if the timer was
        /// running.
        /// </summary>
        public void StopQRCodeKbankTimeout()
        {
            if (timerQRCodeKbank.IsEnabled)
            {
                _log.Information("QR API Stop Timeout => totalPaid: " + DisplayBankNumber + ", partnerTxnUid: " + Utility.Instance.latestKbankPartnerTxnUid + "\n");
            }
            timerQRCodeKbank.Stop();
            remainingQRCodeKbankTimeout = 0;
            isQRCodeKbankExpire = true;
            OnShowPromptPayInCustomerDisplay(true);
            PublishSOLVENORhowCloseDialogActivity();
            SubmitPaymentCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Empties the shared cache. With an amount of 0, the next positive amount always takes the
        /// new-code path in OnGenerateQRCoreKbank.
        /// </summary>
        private void ClearCacheQRCodeKbank()
        {
            Utility.Instance.latestKbankAmount = 0;
            Utility.Instance.latestKbankQRCode = "";
            Utility.Instance.latestKbankPartnerTxnUid = "";
        }

        /// <summary>
        /// Counts down one second per tick. For example, 61 becomes 60 and shows "01:00". The
        /// display reads "00:00" for one tick before the next tick calls StopQRCodeKbankTimeout. A
        /// negative start (a code older than 600 seconds) stops on the first tick.
        /// </summary>
        private void QRCodeKbank_Tick(object sender, EventArgs e)
        {
            if (remainingQRCodeKbankTimeout > 0)
            {
                remainingQRCodeKbankTimeout--;
                string qrCodeKbankTimerMin = string.Format("{0}", remainingQRCodeKbankTimeout / 60).PadLeft(2, '0');
                string qrCodeKbankTimerSec = string.Format("{0}", remainingQRCodeKbankTimeout % 60).PadLeft(2, '0');
                QRCodeKbankTimer = qrCodeKbankTimerMin + ":" + qrCodeKbankTimerSec;
            }
            else
            {
                StopQRCodeKbankTimeout();
            }
        }

        /// <summary>
        /// Holds the partner transaction uid for display and copying, not the QR payload.
        /// </summary>
        public string LatestKbankQRCode
        {
            get
            {
                return _latestKbankQRCode;
            }
            set
            {
                SetProperty(ref _latestKbankQRCode, value);
            }
        }

        /// <summary>
        /// True when the bank amount is zero or less, so no code was requested.
        /// </summary>
        public bool isQRCodeKbankLessZero
        {
            get
            {
                return _isQRCodeKbankLessZero;
            }
            set
            {
                SetProperty(ref _isQRCodeKbankLessZero, value);
            }
        }

        /// <summary>
        /// async void with a flag guarding re-entry. A call made while one is in flight is logged
        /// and dropped. The early returns inside try still pass through finally, which clears the
        /// flag.
        /// </summary>
        private async void OnGenerateQRCoreKbank()
        {
            if (_isGeneratingQRCodeKbank)
            {
                _log.Information("QR API Generate Skipped (already generating) => totalPaid:" + DisplayBankNumber);
                return;
            }
            _isGeneratingQRCodeKbank = true;
            try
            {
                // Without a merchant id no request is made. The loading flag has not been set yet
                // at this point.
                if (string.IsNullOrWhiteSpace(MerchantId))
                {
                    return;
                }
                QRCodeKbankImage = null;
                inquiryQRCodeCounter = 0;
                // double.Parse uses the current culture. Text that does not parse throws into the
                // catch below.
                if (double.Parse(DisplayBankNumber) <= 0)
                {
                    isQRCodeKbankLessZero = true;
                    _log.Information("QR API Generate value less than 0");
                    OnShowPromptPayInCustomerDisplay(true);
                    PublishSOLVENORhowCloseDialogActivity();
                    return;
                }
                isQRCodeKbankLessZero = false;
                isLoadingQRCodeKbank = true;
                OnShowPromptPayInCustomerDisplay(false);
                // Exact comparison with the cached amount. For example, a cache of 150 with "150"
                // displayed takes the reuse branch, while "200" takes the new-code branch.
                if (Utility.Instance.latestKbankAmount != double.Parse(DisplayBankNumber))
                {
                    // new amount
                    if (isQRCodeKbankExpire)
                    {
                        // don't need to cancel old QRCode
                        await LoadQRCodeKbank();
                    }
                    else
                    {
                        // need to cancel old QRCode with latest partner txn uid
                        await OnCancelQRCodeKbank();
                        await LoadQRCodeKbank();
                    }
                }
                else
                {
                    // same amount
                    var partnerTxnUid = Utility.Instance.latestKbankPartnerTxnUid;
                    // Expects the uid to have a second underscore-separated part that
                    // DateTime.Parse accepts. It uses that part to work out how long ago the code
                    // was issued. A uid that does not fit throws into the catch, which stops the
                    // countdown and alerts.
                    var partnerTxnUidTen = partnerTxnUid.Split('_')[1];
                    var diffSeconds = (int)(DateTime.Now - DateTime.Parse(partnerTxnUidTen)).TotalSeconds;
                    // Reuses the cached code only while the server still reports REQUESTED. Any
                    // other status loads a new one.
                    var inquiryRes = await _repository.InquiryQRCodeKbank(partnerTxnUid);
                    var txnStatus = inquiryRes.txnStatus;
                    if (txnStatus.Equals("REQUESTED"))
                    {
                        LatestKbankQRCode = partnerTxnUid;
                        CanCloseDialogForQRKbank = false;
                        await GenerateQRCodeKbank(Utility.Instance.latestKbankQRCode);
                        // The countdown is what remains of the 600 seconds. For example, a code
                        // issued 120 seconds ago restarts at 480, shown as "08:00".
                        StartQRCodeKbankTimeout(600 - diffSeconds);
                    }
                    else
                    {
                        await LoadQRCodeKbank();
                    }
                }
                // Reached only on the normal path. The catch clears the loading flag separately.
                isLoadingQRCodeKbank = false;
            }
            catch (Exception e)
            {
                // On any failure the countdown is stopped and the error message is shown with a
                // request to try again.
                _log.Information("QR API Generate Error => msg: " + e.Message + ", totalPaid: " + DisplayBankNumber + ", partnerTxnUid: " + Utility.Instance.latestKbankPartnerTxnUid);
                _logError.Error(e, e.Message);

                isLoadingQRCodeKbank = false;
                StopQRCodeKbankTimeout();
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message + ", กรุณาลองใหม่อีกครั้ง");
            }
            finally
            {
                _isGeneratingQRCodeKbank = false;
            }
        }

        /// <summary>
        /// Requests a new code for the current DisplayBankNumber text. A null response changes
        /// nothing.
        /// </summary>
        private async Task LoadQRCodeKbank()
        {
            _log.Information("QR API Generate Start => totalPaid:" + DisplayBankNumber);
            QRCodeKbankData res = await _repository.LoadQRCodeKbank(DisplayBankNumber);
            if (res != null)
            {
                _log.Information("QR API Generate Resp => totalPaid:" + DisplayBankNumber + ", qrcode: " + res.qrCode + ", partnerTxnUid: " + res.partnerTxnUid + ", partnerId: " + res.partnerId);
                string qrCode = res.qrCode;
                var partnerTxnUid = res.partnerTxnUid;
                string partnerId = res.partnerId;
                var partnerTxnUidTen = partnerTxnUid.Split('_')[1];
                var diffSeconds = (int)(DateTime.Now - DateTime.Parse(partnerTxnUidTen)).TotalSeconds;
                // Fills the shared cache before rendering, so a later generate call with the same
                // amount can reuse this code.
                Utility.Instance.latestKbankAmount = double.Parse(DisplayBankNumber);
                Utility.Instance.latestKbankQRCode = qrCode;
                Utility.Instance.latestKbankPartnerTxnUid = partnerTxnUid;
                LatestKbankQRCode = partnerTxnUid;
                MerchantAccountName = res.accountName;
                CanCloseDialogForQRKbank = false;
                await GenerateQRCodeKbank(qrCode);
                // Uses the same age calculation as the reuse path. A fresh code issued 2 seconds
                // ago starts at 598, shown as "09:58".
                StartQRCodeKbankTimeout(600 - diffSeconds);
            }
        }

        /// <summary>
        /// Opens a fixed external link.
        /// </summary>
        private void OnRegisterQRCodeKbank()
        {
            Utility.OpenUrl("https://line.me/ti/p/@oblarex");
        }

        private void OnSelectedEDCTypeCommand(ExtraEDCPaymentOption item)
        {
            SelectedEDCPayment = item;
        }

        /// <summary>
        /// A null item is ignored. A filter whose Provider is null shows every option. The list is
        /// a new copy so the master list is never shared with the view. The first match is
        /// selected, or null when none match.
        /// </summary>
        private void OnSelectedEDCProviderFilter(EDCProviderFilterItem item)
        {
            if (item == null) return;
            SelectedEDCProviderFilter = item;

            var filtered = item.Provider == null
                ? new List<ExtraEDCPaymentOption>(_allEDCPaymentOptions)
                : _allEDCPaymentOptions.Where(x => x.provider == item.Provider.Value).ToList();

            EDCPaymentList = new ObservableCollection<ExtraEDCPaymentOption>(filtered);
            SelectedEDCPayment = filtered.Count > 0 ? filtered[0] : null;
        }

        /// <summary>
        /// Flips the layout before saving, so the view changes even if saving fails. The settings
        /// object is assigned back to the shared settings and written to SQLite. Errors go only to
        /// the general log, and the toggled value stays in memory.
        /// </summary>
        private async void OnToggleEDCLayout()
        {
            IsEDCGridLayout = !IsEDCGridLayout;
            try
            {
                var settings = Utility.Instance.SolveNorettings.ExtraSettingsObj;
                settings.isEDCGridLayout = IsEDCGridLayout;
                Utility.Instance.SolveNorettings.ExtraSettingsObj = settings;
                await SQLiteHelper.Instance.Update(Utility.Instance.SolveNorettings);
            }
            catch (Exception e)
            {
                _log.Information("Save EDC layout setting error => " + e.Message + "\n");
            }
        }

        /// <summary>
        /// One-second timer for the wait on the EDC result, created disabled.
        /// </summary>
        private void DispatcherTimeoutEDCSendData()
        {
            timeoutEDCSendData = new DispatcherTimer(
                new TimeSpan(0, 0, 0, 1), DispatcherPriority.Background,
                new EventHandler(TimeoutEDCSendData_Tick), Dispatcher.CurrentDispatcher);
            timeoutEDCSendData.IsEnabled = false;
        }

        /// <summary>
        /// One-second timer for the wait on the terminal's acknowledgement, created disabled.
        /// </summary>
        private void DispatcherTimeoutEDCACK()
        {
            timeoutEDCACK = new DispatcherTimer(
                new TimeSpan(0, 0, 0, 1), DispatcherPriority.Background,
                new EventHandler(TimeoutEDCACK_Tick), Dispatcher.CurrentDispatcher);
            timeoutEDCACK.IsEnabled = false;
        }

        /// <summary>
        /// The remaining seconds are set before starting, so the first tick sees the new value.
        /// </summary>
        public void StartEDCACKTimeout(int seconds)
        {
            _log.Information(string.Format("EDC ACK Start Timeout ({0}) Sec.", seconds));
            remainingACKTimeout = seconds;
            timeoutEDCACK.Start();
        }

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
        /// Same pattern as the ACK timeout, but for the overall EDC request.
        /// </summary>
        public void StartEDCTimeout(int seconds)
        {
            _log.Information(string.Format("EDC Start Timeout ({0}) Sec.", seconds));
            remainingEDCTimeout = seconds;
            timeoutEDCSendData.Start();
        }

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
        /// Counts down to zero and then times out on the next tick. For example, StartEDCTimeout(3)
        /// decrements at 1, 2 and 3 seconds and fires the timeout at about 4 seconds. HideLoading
        /// stops this timer, so the timeout branch runs once. The dialog lets the cashier enter the
        /// result by hand or close, and OnEDCAddMoreDialogResult receives the choice.
        /// </summary>
        private void TimeoutEDCSendData_Tick(object sender, EventArgs e)
        {
            if (remainingEDCTimeout > 0)
            {
                remainingEDCTimeout--;
            }
            else
            {
                // A BEAM sale is polled by BeamBoltService, so that polling is cancelled too.
                if (_activeEDCProvider == EDCLib.Model.Enum.ProviderType.BEAM)
                {
                    BeamBoltService.Instance.CancelPolling();
                }
                HideLoading();
                EDCReferenceCode = "";
                EDCUniqueID = "";
                Utility.Instance.ShowEDCConfirmDialogAsync("หมดเวลาการเชื่อมต่อ", "กรุณาตรวจสอบเครื่องรูดบัตร EDC ว่าชำระเงินสำเร็จหรือไม่", "กรอกข้อมูลเอง", "ปิด", "", NUMPAD_FOR_CREATE_SALE_DIALOG_HOST, OnEDCAddMoreDialogResult);
                
            }
        }

        /// <summary>
        /// At zero this clears the EDC state. It also stops both timers, because HideLoading stops
        /// the send-data timer and StopEDCACKTimeout stops this one. It then asks the cashier to
        /// finish the transaction on the terminal.
        /// </summary>
        private void TimeoutEDCACK_Tick(object sender, EventArgs e)
        {
            if (remainingACKTimeout > 0)
            {
                remainingACKTimeout--;
            }
            else
            {
                HideLoading();
                EDCReferenceCode = "";
                EDCUniqueID = "";
                StopEDCACKTimeout();
                ShowAlertDialog("", "กรุณาทำรายการที่เครื่องรูดบัตร EDC ให้เรียบร้อย!!");
            }
        }

        /// <summary>
        /// Every 5 seconds, copies the connection's open state into isEDCConnected. Created
        /// disabled.
        /// </summary>
        private void DispatcherTimerEDCConnected()
        {
            timerEDCConnected = new DispatcherTimer(
                new TimeSpan(0, 0, 0, 5), DispatcherPriority.Background,
                new EventHandler(EDCConnected_Tick), Dispatcher.CurrentDispatcher);
            timerEDCConnected.IsEnabled = false;
        }
        private void EDCConnected_Tick(object sender, EventArgs e)
        {
            isEDCConnected = EDCService.Instance.isOpen();
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        /// <summary>
        /// Returns 0 for text that does not parse, including null, for example "" or "12a".
        /// Otherwise it returns the value parsed with the current culture.
        /// </summary>
        private static double ToAmount(string value)
        {
            if (!double.TryParse(value, out var amount))
            {
                return 0;
            }

            return amount;
        }

        /// <summary>
        /// Ends any EDC sale in progress. It resets the in-progress flag and the amount and stops
        /// the send-data timeout, which is why the timeout tick does not fire twice.
        /// </summary>
        private void HideLoading()
        {
            isLoading = false;
            _edcSaleInProgress = false;
            EDCPaymentAmount = 0;
            StopEDCTimeout();
        }
    }
}
