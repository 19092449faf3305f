/*
 * Runs the sale payment dialog's setup, closing and Kbank QR countdown. The constructor builds the
 * loggers, commands, shared EDC event handlers, one-second dispatcher timers and the Beam QR and
 * member credit panels. ShowConfirmCloseDialog and OnCloseDialog turn a close request into a
 * cancel for whichever payment is still open (EDC terminal, Beam, Kbank QR) before closing.
 * OnGenerateQRCoreKbank either reuses a cached Kbank QR or loads a new one.
 * StartQRCodeKbankTimeout, QRCodeKbank_Tick and StopQRCodeKbankTimeout then count it down and
 * drive the customer display. Kbank QR state is kept both here and on Utility.Instance, so the
 * clear and stop paths reset both.
 */
using LibVLCSharp.Shared;
using solbeto.EDCLib;
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Exceptions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Xps;
using solbeto.Services;
using ZXing;

namespace solbeto.ViewModels
{
    public partial class NumpadForSaleViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Picks the confirm flow by exact type text: "EDC", "EDCManual", "QRCodeKbank" or
        /// "QRCodeBeam". Any other value shows nothing. Each callback first clears
        /// IsShowingConfirmClose, whatever the answer.
        /// </summary>
        public void ShowConfirmCloseDialog(string type)
        {
            _log.Information($"[Close-Audit] ShowConfirmCloseDialog OPENED => type: {type}, isKiosk: {isKioskMode}, remainingEDCTimeout: {remainingEDCTimeout}, EDCReferenceCode: '{EDCReferenceCode}', CanCloseDialogForEDC: {CanCloseDialogForEDC}, _edcSaleInProgress: {_edcSaleInProgress}");
            if (type.Equals("EDC"))
            {
                // Outside kiosk mode the loading state is dropped before the prompt. In kiosk mode
                // it stays set while the question is open.
                if (!isKioskMode)
                {
                    isLoading = false;
                }
                Utility.Instance.ShowConfirmDialog(
                    "ConfirmCloseWindowTitle".Translate(),
                    "ConfirmCloseEDCPaymentMessage".Translate(),
                    "Confirm".Translate(),
                    "Cancel".Translate(),
                    NUMPAD_FOR_SALE_DIALOG_HOST,
                    async (result) =>
                    {
                        IsShowingConfirmClose = false;
                        try
                        {
                            if (result)
                            {
                                try
                                {
                                    _log.Information($"[Close-Audit] USER CONFIRMED close EDC payment => sending Cancel to terminal, EDCReferenceCode: '{EDCReferenceCode}', remainingEDCTimeout: {remainingEDCTimeout}");
                                    // The flag is set and the timeout stopped before any cancel is
                                    // sent, so the EDC countdown cannot fire while the cancel is
                                    // in flight.
                                    _edcCloseConfirmedByUser = true;
                                    isLoading = false;
                                    StopEDCTimeout();
                                    // There are three cancel routes. BEAM uses its own async
                                    // cancel. Active QR polling is stopped. Any other provider
                                    // gets the provider's cancel payload over EDCService.
                                    var beamClose = _activeEDCProvider == ProviderType.BEAM;
                                    if (beamClose)
                                    {
                                        CancelBeamPaymentAsync();
                                    }
                                    else if (_edcQrPollingActive)
                                    {
                                        CancelEdcQrPollingIfActive();
                                    }
                                    else
                                    {
                                        var payload = EDCHelper.Instance.GetCommunicationCancelPayload(edcProvider);
                                        _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: Cancel, Payload: {payload}");
                                        EDCService.Instance.SendData(payload, _activeEDCProvider);
                                    }
                                    // For BEAM the dialog is not closed here. For the other routes
                                    // CanCloseDialogForEDC is raised before SafeRequestClose so
                                    // the close request finds closing allowed.
                                    if (!beamClose)
                                    {
                                    CanCloseDialogForEDC = true;
                                    SafeRequestClose(new DialogResult(ButtonResult.Cancel));
                                    }
                                    // Kiosk mode only. The report holds the shop name, the main
                                    // package name in parentheses when PackageBalance has one
                                    // (else nothing), the version, the totals and the order lines.
                                    // Any failure here is swallowed so it cannot stop the close
                                    // that was already requested.
                                    try
                                    {
                                        if (isKioskMode)
                                        {
                                            var versionNumberEDCTimeout = Utility.Instance.Version;
                                            var _packageNameEDCTimeout = PackageBalance != null && PackageBalance.main_package != null ? "(" + PackageBalance.main_package.package.name + ")": "";
                                            string textEDCTimeout = $"{ShopSetting.name+ _packageNameEDCTimeout+ "\nจาก OBLAREX-Windows v" + versionNumberEDCTimeout}";
                                            string orderTextEDCTimeout = getOrderDetailText(OrderProductList);
                                            textEDCTimeout += $"\n\nEDC-Debug ยกเลิกคำสั่งการชำระเงินบนเครื่อง EDC: Total: {NetTotal}, PayType: {SelectedEDCPayment?.type}, Channel: {SelectedEDCPayment?.name_th}, EDCConnected: {isEDCConnected}, ItemCount: {OrderProductList?.Count ?? 0}\n{orderTextEDCTimeout}";
                                            Utility.Instance.NotifyTelegramValneLix(textEDCTimeout, TelegramChannel.KIOSK);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // If cancelling fails, the error is logged and shown when
                                    // possible. The alert can itself throw while the window is
                                    // going away. Either way the dialog is still forced closed
                                    // with Cancel.
                                    _logError.Error(ex, ex.Message);
                                    try { await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", NUMPAD_FOR_SALE_DIALOG_HOST); }
                                    catch (Exception alertEx) { _log.Information("ShowAlertDialogAsync failed (window may be closing): " + alertEx.Message); }
                                    CanCloseDialogForEDC = true;
                                    SafeRequestClose(new DialogResult(ButtonResult.Cancel));
                                }
                            }
                            else
                            {
                                _log.Information($"[Close-Audit] USER DISMISSED close dialog (continue EDC payment) => remainingEDCTimeout: {remainingEDCTimeout}");
                                // The user chose to keep waiting. Loading was cleared before the
                                // prompt, so it is shown again only if EDC time remains. At zero
                                // nothing is restored.
                                if (remainingEDCTimeout > 0)
                                {
                                    ShowLoading();
                                }
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            _log.Information("ShowConfirmCloseDialog EDC callback ignored (window closing): " + ex.Message);
                        }
                    }
                    );
            }
            else if (type.Equals("EDCManual"))
            {
                if (!isKioskMode)
                {
                    isLoading = false;
                }
                Utility.Instance.ShowConfirmDialog(
                    "ConfirmCloseWindowTitle".Translate(),
                    "ConfirmCloseEDCManualMessage".Translate(),
                    "Confirm".Translate(),
                    "Cancel".Translate(),
                    NUMPAD_FOR_SALE_DIALOG_HOST,
                    (result) =>
                    {
                        IsShowingConfirmClose = false;
                        if (result)
                        {
                            CanCloseDialogForEDC = true;
                            // The close is queued on the UI dispatcher with BeginInvoke, so it
                            // runs after this callback has returned. CanCloseDialogForEDC is
                            // already true by then.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                SafeRequestClose(new DialogResult(ButtonResult.Cancel));
                            }));
                        }
                    }
                    );
            }
            else if (type.Equals("QRCodeKbank"))
            {
                // The title and button texts here are fixed strings, not translated keys.
                // Dismissing does nothing, because there is no else branch.
                Utility.Instance.ShowConfirmDialog(
                    "ตรวจสอบการโอนเงินจากลูกค้าก่อนยกเลิก",
                    "เมื่อปิดหน้าต่างนี้ จะยกเลิกการสร้าง คิวอาร์ (กสิกร) ปัจจุบัน",
                    "ยืนยัน",
                    "ยกเลิก",
                    NUMPAD_FOR_SALE_DIALOG_HOST,
                    async (result) =>
                    {
                        IsShowingConfirmClose = false;
                        try
                        {
                            if (result)
                            {
                                try
                                {
                                    string partnerTxnUid = Utility.Instance.latestKbankPartnerTxnUid;
                                    _log.Information("QR API Close Dialog => totalPaid: " + ValueNumpad + ", partnerTxnUid: " + partnerTxnUid);

                                    // The server-side cancel runs only when a transaction id is
                                    // cached. The finally clears the cache even if the cancel
                                    // throws. It passes false so the chosen BankType is kept.
                                    if (!string.IsNullOrWhiteSpace(partnerTxnUid))
                                    {
                                        try
                                        {
                                            await _repository.CancelQRCodeKbank(partnerTxnUid);
                                        }
                                        finally
                                        {
                                            ClearCacheQRCodeKbank(false);
                                        }
                                    }
                                    // Closing with LatestDialogResult instead of a fresh Cancel
                                    // result. The error path below closes the same way, so a
                                    // failed cancel never keeps the dialog open.
                                    CanCloseDialogForQRKbank = true;
                                    SafeRequestClose(LatestDialogResult);
                                }
                                catch (Exception ex)
                                {
                                    _log.Information("QR API Close Dialog Error => msg: " + ex.Message + ", totalPaid: " + ValueNumpad + ", partnerTxnUid: " + Utility.Instance.latestKbankPartnerTxnUid);
                                    _logError.Error(ex, ex.Message);
                                    CanCloseDialogForQRKbank = true;
                                    SafeRequestClose(LatestDialogResult);
                                }
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            _log.Information("ShowConfirmCloseDialog QRKbank callback ignored (window closing): " + ex.Message);
                        }
                    }
                    );
            }
            else if (type.Equals("QRCodeBeam"))
            {
                Utility.Instance.ShowConfirmDialog(
                    "ConfirmCloseWindowTitle".Translate(),
                    "BeamQrConfirmCancel".Translate(),
                    "Confirm".Translate(),
                    "Cancel".Translate(),
                    NUMPAD_FOR_SALE_DIALOG_HOST,
                    async (result) =>
                    {
                        IsShowingConfirmClose = false;
                        if (!result) { return; }
                        try
                        {
                            // Only Closed closes the dialog, and CouldNotAsk shows a network
                            // error. Any other abandon result leaves the dialog as it is.
                            var abandon = await BeamQr.AbandonAsync();
                            if (abandon == BeamQrAbandonResult.Closed)
                            {
                                SafeRequestClose(new DialogResult(ButtonResult.Cancel));
                            }
                            else if (abandon == BeamQrAbandonResult.CouldNotAsk)
                            {
                                await BeamQr.ShowNetworkErrorAsync();
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            _log.Information("ShowConfirmCloseDialog QRBeam callback ignored (window closing): " + ex.Message);
                        }
                    });
            }
        }

        DispatcherTimer printPromptPayDT = new DispatcherTimer();
        DispatcherTimer showPromtPayDT = new DispatcherTimer();
        DispatcherTimer showOnlinePayDT = new DispatcherTimer();

        /// <summary>
        /// Falls back to an empty title when the translation returns null.
        /// </summary>
        private string _title = "PaymentTypeTitle".Translate() ?? "";
        private int _widthDialog = 490;
        private int _minHeightDialog = 595;
        private string _modeType = "Sale";
        private string _valueNumpad = "0";
        private string _displayNumber = "0";
        private string _displayCashNumber = "0";
        private string _displayBankNumber = "0";
        private string _displayOnlineNumber = "0";
        private string _displayFoodDeliveryNumber = "0";
        private string _displayCreditNumber = "0";
        private string _displayEDCNumber = "0";
        private ObservableCollection<SegmentDetail> _onlinePaymentSegmentList = new ObservableCollection<SegmentDetail>();
        private bool _isEnableQRKbank = true;

        private List<ExtraEDCPaymentOption> _allEDCPaymentOptions = new List<ExtraEDCPaymentOption>();
        private string _referenceNumber = "";
        private string _approvalCode = "";
        private string _note = "";
        private string _edcReferenceCode = "";
        private string _edcUniqueID = "";
        /// <summary>
        /// Both close flags start true, so closing is allowed until a payment in progress sets them
        /// false. OnGenerateQRCoreKbank does this for a reused Kbank QR.
        /// </summary>
        private bool _canCloseDialogForQRKbank = true;
        private bool _canCloseDialogForEDC = true;
        /// <summary>
        /// Toasts sit at the bottom-left corner of the main window, 10 px in from each edge. Each
        /// lasts 3 seconds, with at most 5 shown at once. Because this runs as a field initializer,
        /// Application.Current.MainWindow must already exist when the view model is built.
        /// </summary>
        SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                Application.Current.MainWindow,
                ToastNotifications.Position.Corner.BottomLeft,
                10, 10);

            cfg.LifetimeSupervisor = new ToastNotifications.Lifetime
                .TimeAndCountBasedLifetimeSupervisor(
                    TimeSpan.FromSeconds(3),
                    ToastNotifications.Lifetime.MaximumNotificationCount.FromCount(5));
            cfg.Dispatcher = Application.Current.Dispatcher;
        });
        public NumpadForSaleViewModel(IDialogService dialogService, IEventAggregator ea, IShopsRepository shopsRepository)
        {
            // Two file loggers share one folder under local app data. log.txt gets plain lines
            // kept for 14 days. error.txt gets JSON with exception details kept for 7 days. Both
            // roll daily, cap each file at 1 GiB (1073741824 bytes) and open the file shared so
            // several loggers can write to it.
            var logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\Logs";
            _log = new LoggerConfiguration().WriteTo.File(
                Path.Combine(logPath, "log.txt"),
                Serilog.Events.LogEventLevel.Verbose,
                "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1073741824,
                rollingInterval: RollingInterval.Day,
                shared: true,
                retainedFileCountLimit: 14
            ).CreateLogger();
            _logError = new LoggerConfiguration()
                .Enrich.WithExceptionDetails(new Serilog.Exceptions.Core.DestructuringOptionsBuilder()
                    .WithDefaultDestructurers())
                .WriteTo.File(
                formatter: new Serilog.Formatting.Json.JsonFormatter("\n\n", true, null),
                Path.Combine(logPath, "error.txt"),
                Serilog.Events.LogEventLevel.Verbose,
                fileSizeLimitBytes: 1073741824,
                rollingInterval: RollingInterval.Day,
                shared: true,
                retainedFileCountLimit: 7
            ).CreateLogger();
            _dialogService = dialogService;
            _ea = ea;
            _repository = shopsRepository;

            // Keep the inactivity policy off while this dialog is open.
            _log.Information("[Close-Audit] NumpadForSale ctor => acquiring inactivity lock (isInactivityPolicyTemporarilyDisabled=true)");
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = true;

            BaseBankAccountList = new List<BankAccount>();
            BankAccountList = new ObservableCollection<BankAccount>();
            OnlinePaymentList = new ObservableCollection<OnlinePayment>();
            CreditCardList = new ObservableCollection<CreditCard>();
            FoodDeliveryList = new ObservableCollection<FoodDelivery>();

            SubmitPaymentCommand = new DelegateCommand(() => OnSubmitPayment(), OnCanExecute);
            CancelCommand = new DelegateCommand(OnCancel);
            ClickNumpadCommand = new DelegateCommand<string>(OnClickNumpad);
            ClickPriceCommand = new DelegateCommand<string>(OnClickPrice);
            RemoveNumpadCommand = new DelegateCommand(OnRemoveNumpad);
            ClearNumpadCommand = new DelegateCommand(OnClearNumpad);
            OpenCashCounterCommand = new DelegateCommand(OnOpenCashCounter);
            OpenCalendarCommand = new DelegateCommand(OnOpenCalendar);
            ClearCalendarCommand = new DelegateCommand(OnClearCalendar);
            ToggleViewMoreQRCodeCommand = new DelegateCommand(OnToggleViewMoreQRCode);
            KeyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler);
            SelectedTabsCommand = new DelegateCommand<string>(OnSelectedTabs);
            SubNumPadCommand = new DelegateCommand(OnSubNumPadCommand);
            CloseDialogCommand = new DelegateCommand(OnCloseDialog);

            // EDCService.Instance is a shared singleton, so these handlers stay attached to it,
            // and keep this instance reachable, until they are removed.
            EDCService.Instance.SendCommandSuccessEvent += SerialPort_SendCommandSuccessEvent;
            EDCService.Instance.DataReceived += SerialPort_DataReceived;
            EDCService.Instance.RawDataReceived += SerialPort_RawDataReceived;
            EDCService.Instance.EDCBusyReceived += SerialPort_EDCBusyReceived;
            EDCService.Instance.ErrorReceived += SerialPort_ErrorReceived;
            EDCService.Instance.ExceptionEvent += SerialPort_ExceptionEvent;
            // These only create the timers, disabled. Each ticks once a second on
            // Dispatcher.CurrentDispatcher, so ticks run on the thread that built this view model.
            DispatcherTimeoutEDCSendData();
            DispatcherTimeoutEDCACK();
            DispatcherTimerEDCConnected();
            DispatcherTimerQRCodeKbank();

            // The amount callback reparses ValueNumpad on every call. "150.50" yields 150.5, and a
            // value that does not parse yields 0.
            BeamQr = new BeamQrPanelViewModel(
                _repository,
                () => double.TryParse(ValueNumpad, out double amount) ? amount : 0d,
                NUMPAD_FOR_SALE_DIALOG_HOST,
                ea,
                new BeamChargeVerifier(_repository));
            BeamQr.Paid += OnBeamQrPaid;
            BeamQr.QrDisplayChanged += OnBeamQrDisplayChanged;

            // The member and permission callbacks are read lazily, so the panel always sees the
            // current SelectedMember and Permission rather than their values at construction.
            CreditEnable = new MemberCreditEnablePanelViewModel(
                _repository,
                () => SelectedMember,
                () => Permission != null && Permission.member_edit_access,
                OnMemberCreditEnabled);

            _mqttPaymentGatewaySentEvent = _ea.GetEvent<MQTTPaymentGatewaySentEvent>();
            // ThreadOption.UIThread delivers gateway messages on the UI thread, so the handler may
            // touch bound properties directly.
            _mqttPaymentGatewayToken = _mqttPaymentGatewaySentEvent.Subscribe(OnPaymentGatewayReceived, ThreadOption.UIThread);
        }

        private void OnPaymentGatewayReceived(MQTTPaymentGateway gateway)
        {
            // Only a message for the currently cached Kbank transaction counts. With a merchant id
            // and transaction id it triggers an inquiry. Otherwise the QR is treated as expired,
            // the cache is cleared and an alert is shown.
            if (gateway.partnerTxnUid.Equals(Utility.Instance.latestKbankPartnerTxnUid))
            {
                if (!string.IsNullOrWhiteSpace(MerchantId) && !string.IsNullOrWhiteSpace(Utility.Instance.latestKbankPartnerTxnUid))
                {
                    HandleInquiryQRCodeKbank();
                }
                else
                {
                    _log.Information("QR API Submit => Expire");
                    ClearCacheQRCodeKbank();
                    ShowAlertDialog("", "QR Code หมดอายุ");
                }
            }
        }

        /// <summary>
        /// Parses the KTC model setting as an integer and casts it to EDCModelType. A missing,
        /// blank or non-numeric setting gives DIGIO_A80.
        /// </summary>
        private EDCModelType GetKTCEDCModel()
        {
            var ktcSettings = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;
            if (ktcSettings != null && !string.IsNullOrWhiteSpace(ktcSettings.model) && int.TryParse(ktcSettings.model, out int modelVal))
            {
                return (EDCModelType)modelVal;
            }
            return EDCModelType.DIGIO_A80;
        }

        /// <summary>
        /// Resolve EDC timeout for the given provider.
        /// KTC: uses ktcEDCSettings.timeoutRequest if set, otherwise falls back to SolveNorettings.EDCTimeoutRequest.
        /// Others: reads SolveNorettings.EDCTimeoutRequest.
        /// </summary>
        private int GetEDCTimeoutRequest(ProviderType provider)
        {
            if (provider == ProviderType.KTC)
            {
                var ktcSettings = SolveNorettings.ExtraSettingsObj?.ktcEDCSettings;
                // Only a positive parsed value wins. "0", "-5" or text fall through to the general
                // setting.
                if (ktcSettings != null && int.TryParse(ktcSettings.timeoutRequest, out int st) && st > 0)
                {
                    return st;
                }
            }
            // int.Parse throws if the general EDCTimeoutRequest setting is not a number.
            return int.Parse(SolveNorettings.EDCTimeoutRequest);
        }

        private void OnCloseDialog()
        {
            // In kiosk mode the back button is refused while processing is under way, and the user
            // gets an alert instead.
            if (isLoading && isKioskMode == true)
            {
                ShowAlertDialog("", "Please do not close or cancel this page until processing is complete.");
                return;
            }

            // A live Beam charge takes the dedicated Beam close path instead of the generic one
            // below.
            if (BeamQr != null && BeamQr.HasLiveCharge)
            {
                CloseKioskBeamQrAsync();
                return;
            }

            try
            {
                _log.Information($"[Close-Audit] USER pressed KIOSK BACK button (CloseDialogCommand) => isKiosk: {isKioskMode}, SelectedTab: {SelectedPaymentType}, remainingEDCTimeout: {remainingEDCTimeout}, EDCReferenceCode: '{EDCReferenceCode}', CanCloseDialogForEDC: {CanCloseDialogForEDC}");
                
                string partnerTxnUid = Utility.Instance.latestKbankPartnerTxnUid;
                if (!string.IsNullOrWhiteSpace(partnerTxnUid))
                {
                    _log.Information("QR API Close Dialog => totalPaid: " + ValueNumpad + ", partnerTxnUid: " + partnerTxnUid);
                    // The Kbank cancel is started, then the local and shared QR cache is cleared
                    // with the default, which also resets BankType to "Transfer".
                    _repository.CancelQRCodeKbank(partnerTxnUid);
                    ClearCacheQRCodeKbank();
                }
                CanCloseDialogForQRKbank = true;
                // Calls RequestClose directly rather than SafeRequestClose. The catch closes as
                // well, so an error still ends the dialog with Cancel.
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
        }

        /// <summary>
        /// Returns a member state code checked in this order. It gives 3 when the member has an id,
        /// member_credit_status is false and MultiplePayType is not "2". It gives 2 when the id is
        /// present and status is true, and 1 for any other member with an id. It gives 0 with no
        /// member or a blank id. The credit check runs first, so an active member whose credit is
        /// off still gets 3.
        /// </summary>
        private int CheckMember()
        {
            if (SelectedMember != null)
            {
                if (!string.IsNullOrWhiteSpace(SelectedMember._id) && SelectedMember.member_credit_status == false && !MultiplePayType.Equals("2"))
                {
                    return 3;
                }
                else if (!string.IsNullOrWhiteSpace(SelectedMember._id) && SelectedMember.status == true)
                {
                    return 2;
                }
                else if (!string.IsNullOrWhiteSpace(SelectedMember._id))
                {
                    return 1;
                }
            }
            return 0;
        }
        /// <summary>
        /// When the method becomes "2" and no member is set, a member from MemberDataFromLocale is
        /// filled in. When it becomes "1", a member with code M999999 is cleared.
        /// </summary>
        private void OnChangePaymentMethod(string multiplePay)
        {
            ResultVerify = CheckMember();
            if (multiplePay.Equals("2") && ResultVerify == 0)
            {
                SelectedMember = MemberDataFromLocale();
            }
            if (multiplePay.Equals("1") && ResultVerify != 0 && SelectedMember.code.Equals("M999999"))
            {
                SelectedMember = null;
            }
        }

        private void DispatcherTimeoutEDCSendData()
        {
            timeoutEDCSendData = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0),
                DispatcherPriority.Background,
                TimeoutEDCSendData_Tick,
                Dispatcher.CurrentDispatcher);
            timeoutEDCSendData.IsEnabled = false;
        }
        private void DispatcherTimeoutEDCACK()
        {
            timeoutEDCACK = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0),
                DispatcherPriority.Background,
                TimeoutEDCACK_Tick,
                Dispatcher.CurrentDispatcher);
            timeoutEDCACK.IsEnabled = false;
        }

        /// <summary>
        /// Start EDC ACK timeout, handled by TimeoutEDCACK_Tick.
        /// </summary>
        /// <param name="seconds">Time to wait for ACK in seconds.</param>
        public void StartEDCACKTimeout(int seconds)
        {
            _log.Information($"EDC ACK Start Timeout ({seconds}) Sec.");
            // The remaining seconds are set before the timer starts. TimeoutEDCACK_Tick reads this
            // count on the UI dispatcher.
            remainingACKTimeout = seconds;
            timeoutEDCACK.Start();
        }

        /// <summary>
        /// Stop EDC ACK timeout.
        /// </summary>
        public void StopEDCACKTimeout()
        {
            // The log line is written only if the timer was running. The count is reset to 0
            // either way, so calling Stop twice is harmless.
            if (timeoutEDCACK.IsEnabled)
            {
                _log.Information("EDC ACK Stop Timeout.\n");
            }
            timeoutEDCACK.Stop();
            remainingACKTimeout = 0;
        }

        private void DispatcherTimerQRCodeKbank()
        {
            timerQRCodeKbank = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0),
                DispatcherPriority.Background,
                QRCodeKbank_Tick,
                Dispatcher.CurrentDispatcher);
            timerQRCodeKbank.IsEnabled = false;
        }

        public void StartQRCodeKbankTimeout(int timeout)
        {
            _log.Information($"QR API Start Timeout ({timeout}) Sec. => totalPaid: {ValueNumpad}, partnerTxnUid: {Utility.Instance.latestKbankPartnerTxnUid}");
            // Starting before the count is set is fine, because the first tick is queued on this
            // same dispatcher at least one second later.
            timerQRCodeKbank.Start();
            remainingQRCodeKbankTimeout = timeout;
            isQRCodeKbankExpire = false;

            // The countdown is shown as zero-padded mm:ss. For 605 seconds, 605/60 = 10 and 605%60
            // = 5, so it reads "10:05".
            var minutes = string.Format("{0}", remainingQRCodeKbankTimeout / 60).PadLeft(2, '0');
            var seconds = string.Format("{0}", remainingQRCodeKbankTimeout % 60).PadLeft(2, '0');
            QRCodeKbankTimer = minutes + ':' + seconds;
            // The cached QR and amount go to the customer display, which shows the bank image and
            // hides PromptPay. Submit is re-evaluated because its can-execute check may depend on
            // the QR state.
            PublishSOLVENORhowPromtPay(Utility.Instance.latestKbankQRCode, Utility.Instance.latestKbankAmount);
            OnShowBankAccountImageInCustomerDisplay(true);
            OnShowPromptPayInCustomerDisplay(false);
            SubmitPaymentCommand?.RaiseCanExecuteChanged();
        }

        public void StopQRCodeKbankTimeout()
        {
            if (timerQRCodeKbank.IsEnabled)
            {
                _log.Information("QR API Stop Timeout => totalPaid: " + ValueNumpad + ", partnerTxnUid: " + Utility.Instance.latestKbankPartnerTxnUid + "\n");
            }
            timerQRCodeKbank.Stop();
            remainingQRCodeKbankTimeout = 0;
            // Marks the QR expired, brings PromptPay back on the customer display and closes the
            // customer-side activity. This is the mirror of StartQRCodeKbankTimeout.
            isQRCodeKbankExpire = true;
            OnShowPromptPayInCustomerDisplay(true);
            PublishSOLVENORhowCloseDialogActivity();
            SubmitPaymentCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Clears the QR cache both on this view model and on Utility.Instance, and allows closing
        /// again. BankType is reset to "Transfer" unless false is passed, as the confirm-close path
        /// does.
        /// </summary>
        private void ClearCacheQRCodeKbank(bool clearBankType = true)
        {
            LatestKbankQRCode = "";
            CanCloseDialogForQRKbank = true;
            Utility.Instance.latestKbankAmount = 0d;
            Utility.Instance.latestKbankQRCode = "";
            Utility.Instance.latestKbankPartnerTxnUid = "";
            if (clearBankType)
            {
                BankType = "Transfer";
            }
        }

        private void QRCodeKbank_Tick(object sender, EventArgs e)
        {
            // Each tick removes one second and redraws the timer, so 1 becomes 0 and shows
            // "00:00". Only the next tick, finding 0, calls StopQRCodeKbankTimeout. Expiry
            // therefore comes one tick after the display reaches zero.
            if (remainingQRCodeKbankTimeout > 0)
            {
                remainingQRCodeKbankTimeout -= 1;
                var minutes = string.Format("{0}", remainingQRCodeKbankTimeout / 60).PadLeft(2, '0');
                var seconds = string.Format("{0}", remainingQRCodeKbankTimeout % 60).PadLeft(2, '0');
                QRCodeKbankTimer = minutes + ':' + seconds;
            }
            else
            {
                StopQRCodeKbankTimeout();
            }
        }

        public string LatestKbankQRCode { get => _latestKbankQRCode; set => SetProperty(ref _latestKbankQRCode, value); }

        private async void OnGenerateQRCoreKbank()
        {
            // This is an async void method, so overlapping calls are blocked with a flag. The
            // finally resets it on every exit, early returns included.
            if (_isGeneratingQRCodeKbank)
            {
                _log.Information("QR API Generate Skipped (already generating) => totalPaid:" + ValueNumpad);
                return;
            }

            _isGeneratingQRCodeKbank = true;
            try
            {
                if (string.IsNullOrWhiteSpace(MerchantId))
                {
                    return;
                }

                QRCodeKbankImage = null;
                inquiryQRCodeCounter = 0;
                // double.Parse throws on text that is not a number. That case lands in the catch
                // below, which alerts the user. Zero or less gets its own alert before any loading
                // starts.
                if (double.Parse(ValueNumpad) <= 0)
                {
                    _log.Information("QR API Generate value less than 0");
                    ShowAlertDialog("", "ไม่สามารถสร้าง QR Code จำนวนเงิน 0 บาทได้ กรุณาลองใหม่ภายหลัง");
                    return;
                }

                isLoadingQRCodeKbank = true;
                OnShowPromptPayInCustomerDisplay(false);
                // A new amount always loads a new QR. The same amount tries to reuse the cached
                // transaction.
                if (Utility.Instance.latestKbankAmount != double.Parse(ValueNumpad))
                {
                    await LoadQRCodeKbank();
                }
                else
                {
                    string partnerTxnUid = Utility.Instance.latestKbankPartnerTxnUid;
                    // The part after the first underscore of the transaction id is read as its
                    // creation time. The age in seconds comes from that.
                    var arrPartnerTxnUid = partnerTxnUid.Split('_');
                    var dateTimeNowStr = arrPartnerTxnUid[1];
                    var diffSeconds = (int)(DateTime.Now - DateTime.Parse(dateTimeNowStr)).TotalSeconds;
                    var inquiryQRCodeKbank = await _repository.InquiryQRCodeKbank(partnerTxnUid);
                    // A cached QR still in REQUESTED state is redrawn and closing is blocked. Its
                    // countdown gets what is left of a 600-second window. For a QR created 120
                    // seconds ago that is 600-120 = 480 seconds, shown as "08:00". Any other
                    // status loads a fresh QR.
                    if (inquiryQRCodeKbank.txnStatus.Equals("REQUESTED"))
                    {
                        LatestKbankQRCode = partnerTxnUid;
                        CanCloseDialogForQRKbank = false;
                        await GenerateQRCodeKbank(Utility.Instance.latestKbankQRCode);
                        StartQRCodeKbankTimeout(600 - diffSeconds);
                    }
                    else
                    {
                        await LoadQRCodeKbank();
                    }
                }
                isLoadingQRCodeKbank = false;
            }
            catch (Exception ex)
            {
                // On any error the loading state is cleared and the countdown stopped, which marks
                // the QR expired. Then the message is shown with a retry note.
                _log.Information("QR API Generate Error => msg: " + ex.Message + ", totalPaid: " + ValueNumpad + ", partnerTxnUid: " + Utility.Instance.latestKbankPartnerTxnUid);
                _logError.Error(ex, ex.Message);
                isLoadingQRCodeKbank = false;
                StopQRCodeKbankTimeout();
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message + ", กรุณาลองใหม่อีกครั้ง");
            }
            finally
            {
                _isGeneratingQRCodeKbank = false;
            }
        }
    }
}
