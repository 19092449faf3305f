/*
 * Drives an embedded Chromium webview from a Prism view model. It builds the start URL from stored
 * settings, tokens and the state of the locally cached webapp. It also turns events from the event
 * aggregator into JavaScript calls or Prism dialogs: token refresh, language, digital scale, smart
 * card, paused buy and branch change. Most script calls are queued on DispatcherTimer polls that
 * wait until the browser exists, the last finished frame was the main frame and JavaScript can run
 * there. Assigning WebBrowser runs OnPropertyChanged, which binds the JS objects, frame hooks and
 * session-code injection. OnLoadDataAsync fills SolveNorettings, which the sound and scale
 * handlers read.
 */
using CefSharp;
using CefSharp.Wpf;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.IDKub.NET;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using MessageBox = System.Windows.Forms.MessageBox;
using Screen = WpfScreenHelper.Screen;

namespace solbeto.ViewModels
{
    /// <summary>
    /// KeepAlive and IsNavigationTarget both return true, so Prism keeps and reuses one instance
    /// for the region. The event subscriptions made in the constructor therefore stay in force as
    /// long as that instance is kept.
    /// </summary>
    public class WebviewViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private const string SHOP_DIALOG_HOST = "ShopDialogHost";

        /// <summary>
        /// The default player is fed from an embedded WAV in InitialLoadResourceFiles. The custom
        /// one is created without a source there. PlaySoundPaymentSuccess picks between the two by
        /// settings flags.
        /// </summary>
        private System.Media.SoundPlayer playerPaymentSuccessDefault;
        private System.Media.SoundPlayer playerPaymentSuccessCustom;

        private readonly IEventAggregator _ea;
        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Read once from application settings when the view model is built, so later changes to
        /// the setting do not affect this instance.
        /// </summary>
        public TimeSpan DefaultTimeout = TimeSpan.FromSeconds(Properties.Settings.Default.TimeoutRequest);
        private DispatcherTimer dispatcherTimer;

        /// <summary>
        /// Keeps the view in its region when another view becomes active, so the loaded page and
        /// its JS state survive navigation away and back.
        /// </summary>
        public bool KeepAlive => true;

        private bool _isLoading;
        /// <summary>
        /// Starts true in the constructor. It is cleared by HideLoading, OpenMenu,
        /// swiftToSetLanguage and every exit of RequestRefreshToken, mostly only once the page is
        /// ready for scripts.
        /// </summary>
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        private bool _isMainFrame;
        /// <summary>
        /// Set by FrameLoadEnd to whether the frame that just finished was the main frame, and
        /// cleared by FrameLoadStart for any frame. A sub-frame finishing after the main frame
        /// therefore leaves it false, and the script pollers keep waiting until the next main-frame
        /// load ends.
        /// </summary>
        public bool isMainFrame
        {
            get { return _isMainFrame; }
            set { SetProperty(ref _isMainFrame, value); }
        }

        private IWpfWebBrowser _webBrowser;
        public IWpfWebBrowser WebBrowser
        {
            get { return _webBrowser; }
            // Unsubscribing first, then subscribing after SetProperty, keeps exactly one
            // LoadingStateChanged handler even when the same browser is assigned twice.
            set
            {
                // ยกเลิก subscription เก่าก่อนเพื่อป้องกัน memory leak และ duplicate events
                if (_webBrowser != null)
                {
                    _webBrowser.LoadingStateChanged -= WebBrowser_LoadingStateChanged;
                }

                // SetProperty raises PropertyChanged, so OnPropertyChanged performs the browser
                // setup here, before the LoadingStateChanged subscription below. Assigning the
                // same reference again raises nothing.
                SetProperty(ref _webBrowser, value);

                // subscribe ใหม่เมื่อ WebBrowser ถูก set
                if (_webBrowser != null)
                {
                    _webBrowser.LoadingStateChanged += WebBrowser_LoadingStateChanged;
                }
            }
        }

        /// <summary>
        /// Relays the browser's back/forward availability to other views through
        /// WebviewNavStateEvent. The matching NavigateBackWebview and NavigateForwardWebview
        /// messages come back through ReceiveAddress.
        /// </summary>
        private void WebBrowser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            _ea.GetEvent<WebviewNavStateEvent>().Publish(new WebviewNavState
            {
                CanGoBack = e.CanGoBack,
                CanGoForward = e.CanGoForward
            });
        }

        private string _address;
        /// <summary>
        /// Set by OnLoadDataAsync after the full URL is assembled, and by the "Address" message in
        /// ReceiveAddress when its value is not blank.
        /// </summary>
        public string Address
        {
            get { return _address; }
            set { SetProperty(ref _address, value); }
        }

        private SolveNorettings _solveNorettings;
        /// <summary>
        /// Holds the snapshot of Utility.Instance.SolveNorettings taken in OnLoadDataAsync.
        /// RequestRefreshToken and PushWeightStickerSetting read Utility.Instance.SolveNorettings
        /// directly instead, so they see the current object rather than this copy.
        /// </summary>
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private Shop _shopSetting;
        /// <summary>
        /// Filled by LoadDataCommand or replaced by ChangeBranchReceived. Both pass it on to
        /// WebviewLineNotificationHook only when a browser is already assigned.
        /// </summary>
        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        private WebviewLineNotificationHook _webviewLineNotificationHook;
        /// <summary>
        /// Created once in the constructor and registered with the browser's JS repository in
        /// OnPropertyChanged. Replacing it after a browser is set leaves the page bound to the
        /// earlier instance.
        /// </summary>
        public WebviewLineNotificationHook WebviewLineNotificationHook
        {
            get { return _webviewLineNotificationHook; }
            set { SetProperty(ref _webviewLineNotificationHook, value); }
        }

        private DelegateCommand _loadDataCommand;
        /// <summary>
        /// Re-entry guard for OpenSummarySchedule. It is set before the repository call and cleared
        /// in its finally block.
        /// </summary>
        private bool _isOpeningSummarySchedule;

        /// <summary>
        /// Created lazily on first access and then reused. A failed shop load is swallowed, leaving
        /// ShopSetting unchanged.
        /// </summary>
        public DelegateCommand LoadDataCommand =>
            _loadDataCommand ?? (_loadDataCommand = new DelegateCommand(async () =>
            {
                try
                {
                    // The hook is updated only if a browser exists at this moment; otherwise only
                    // ShopSetting changes.
                    ShopSetting = await _repository.LoadShopAsync();
                    if (WebBrowser != null && ShopSetting != null)
                    {
                        this.WebviewLineNotificationHook.setShopSetting(this.ShopSetting);
                    }
                }
                catch (Exception)
                {

                }
            }));
        
        /// <summary>
        /// A private file logger built in the constructor. RequestRefreshToken, OnLoadDataAsync and
        /// OnNavigatedTo write through the static Serilog Log instead.
        /// </summary>
        private Logger _log;
        /// <summary>
        /// Holds the last ShopSentEvent message. ReceiveAddress overwrites it before any check,
        /// even with null or nameless messages. OnLoadDataAsync maps its value to a page= query
        /// parameter.
        /// </summary>
        private StringData pendingActionData;

        private readonly IShopsRepository _repository;

        /// <summary>
        /// The subscriptions passing false for keepSubscriberReferenceAlive give the aggregator
        /// only a weak reference to this instance. Their handlers keep firing only while something
        /// else, such as the region through KeepAlive, holds the view model.
        /// </summary>
        public WebviewViewModel(IRegionManager regionManager, IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {
            _ea = ea;
            _regionManager = regionManager;
            _repository = repository;
            _dialogService = dialogService;
            dispatcherTimer = new DispatcherTimer();
            // Starts in the loading state, so the indicator shows until the first page is ready
            // and a language or menu script clears it.
            isLoading = true;

            // The rolling file sink writes one file per day and caps each file at 1073741824 bytes
            // (1 GiB). It keeps the 14 newest files. shared lets other loggers or processes append
            // to the same file.
            var folderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\OBLAREX\Logs";
            _log = new LoggerConfiguration()
                .WriteTo.File(path: System.IO.Path.Combine(folderPath, "log.txt"), fileSizeLimitBytes: 1073741824, retainedFileCountLimit: 14,
                shared: true,
                rollingInterval: RollingInterval.Day,
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            // PublisherThread runs each handler on the thread that published the event. The
            // handlers create DispatcherTimers, which attach to the dispatcher of whichever thread
            // calls them.
            _ea.GetEvent<ShopSentEvent>().Subscribe(ReceiveAddress, ThreadOption.PublisherThread, false, null);
            _ea.GetEvent<ChangeLanguageToFrontEndEvent>().Subscribe(ChangeLanguageToFrontEnd);
            _ea.GetEvent<OpenDigitalScaleModalSendEvent>().Subscribe(OnOpenDigitalScale, ThreadOption.PublisherThread, false, null);
            _ea.GetEvent<EditDigitalScaleModalSendEvent>().Subscribe(OnEditDigitalScaleWeightInfo, ThreadOption.PublisherThread, false, null);
            _ea.GetEvent<ExcuteScriptDigitalScaleSendEvent>().Subscribe(ExcuteScriptDigitalScale, ThreadOption.PublisherThread, false, null);
            _ea.GetEvent<RequestSmartCardSentEvent>().Subscribe(OnRequestSmartCard, ThreadOption.PublisherThread, false, null);
            // This handler is marshalled to the UI thread, where it shows a dialog and checks and
            // sets its re-entry flag without racing.
            _ea.GetEvent<OpenSummaryScheduleSendEvent>().Subscribe(OpenSummarySchedule, ThreadOption.UIThread, false, null);
            _ea.GetEvent<SavePauseBuySentEvent>().Subscribe(OnSavePauseBuy, ThreadOption.PublisherThread, false, null);
            _ea.GetEvent<RequestPauseBuySentEvent>().Subscribe(OnRequestPauseBuy, ThreadOption.PublisherThread, false, null);
            _ea.GetEvent<ChangeBranchSentEvent>().Subscribe(ChangeBranchReceived, ThreadOption.PublisherThread, false, null);
            _ea.GetEvent<LoadPausedWeightInfoIntoWebViewSendEvent>().Subscribe(OpenPausedWeightHistory);
            _ea.GetEvent<RequestRefreshTokenSentEvent>().Subscribe(RequestRefreshToken, ThreadOption.PublisherThread, false, null);
            _ea.GetEvent<SubmitBuyTransactionSentEvent>().Subscribe(OnSubmitBuyTransactionSentEvent);
            _ea.GetEvent<ScanBarcodeSettingsSentEvent>().Subscribe(PushWeightStickerSetting, ThreadOption.PublisherThread, false, null);

            // Must exist before the browser is assigned, because OnPropertyChanged registers this
            // instance for JavaScript.
            WebviewLineNotificationHook = new WebviewLineNotificationHook();
            // Routes this object's own property changes to OnPropertyChanged, whose only case is
            // the WebBrowser assignment. The earlier isLoading set raises nothing here.
            this.PropertyChanged += this.OnPropertyChanged;

            // Starts the background load of the default payment sound so it is ready before the
            // first payment.
            InitialLoadResourceFiles();
        }

        /// <summary>
        /// Reads the default sound from an embedded resource by manifest name. The custom player
        /// gets no stream here.
        /// </summary>
        private void InitialLoadResourceFiles()
        {
            var assembly = Assembly.GetExecutingAssembly();

            var soundPaymentSuccessDefault = assembly.GetManifestResourceStream("solbeto.Sounds.thankyou.wav");
            playerPaymentSuccessDefault = new System.Media.SoundPlayer(soundPaymentSuccessDefault);
            playerPaymentSuccessDefault.LoadCompleted += PlayerPaymentSuccessDefault_LoadCompleted;
            // LoadAsync loads the stream in the background. Its completion handler only reads
            // e.Error into a local.
            playerPaymentSuccessDefault.LoadAsync();

            playerPaymentSuccessCustom = new System.Media.SoundPlayer();
        }

        private void PlaySoundPaymentSuccess()
        {
            // Needs SolveNorettings, which is only assigned in OnLoadDataAsync.
            if (SolveNorettings.isEnablePaymentSuccessSound)
            {
                // Play is asynchronous and returns at once. A second payment during playback
                // restarts the sound from the beginning.
                if (SolveNorettings.isPaymentSuccessSoundDefault)
                {
                    if (playerPaymentSuccessDefault != null)
                    {
                        playerPaymentSuccessDefault.Play();
                    }
                }
                else
                {
                    if (playerPaymentSuccessCustom != null)
                    {
                        playerPaymentSuccessCustom.Play();
                    }
                }
            }
        }

        private void PlayerPaymentSuccessDefault_LoadCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            var error = e.Error;
        }

        /// <summary>
        /// Async void handler: plays the payment sound, waits, parses the buy transaction and opens
        /// the cash-machine dialog. The dialog opens only when a cash machine is configured and its
        /// vendor does full payment. It opens in "Dispense" mode with the grand total, the shop's
        /// dbname and the buy code. Any exception, including a missing ShopSetting, is swallowed
        /// and no dialog appears.
        /// </summary>
        private async void OnSubmitBuyTransactionSentEvent(string data)
        {
            try
            {
                PlaySoundPaymentSuccess();
                // The three-second pause comes before the payload is parsed, so a malformed
                // transaction is rejected only after the sound and the delay.
                await Task.Delay(3000);
                var buyTransaction = Utility.Instance.DeserializeObject<BuyTransaction>(data);
                var cashMachineConfiguration = Utility.Instance.GetCashMachineConfiguration();
                // A null configuration skips the dialog without calling the vendor check.
                if (cashMachineConfiguration != null && Utility.Instance.IsCashMachineFullPaymentVendor(cashMachineConfiguration.vendor_id))
                {
                    DialogParameters p = new DialogParameters();
                    p.Add("NetTotal", buyTransaction.buy_grand_total);
                    p.Add("dbname", ShopSetting.dbname);
                    p.Add("BuyCode", buyTransaction.buy_code);
                    p.Add("Mode", "Dispense");
                    _dialogService.ShowDialogSafe("CashMachineView", p, r =>
                    {
                        if (r.Result == ButtonResult.OK)
                        {
                            string OrderT = r.Parameters.GetValue<string>("order_id");
                        }
                    });
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Async void handler for the page's token-refresh request. It checks the stored
        /// refresh-token expiry, calls the refresh API, then either saves the new tokens and sends
        /// them to the page or runs the logout sequence. Each exit path clears isLoading.
        /// </summary>
        private async void RequestRefreshToken()
        {
            Log.Information("[RefreshToken] webview-refresh: triggered by JS event");
            try
            {
                // Set before any await so the indicator shows during the API call. Both logout
                // paths clear it before showing their alert.
                isLoading = true;
                var refreshToken = Utility.Instance.SolveNorettings.RefreshToken;
                var rtExpMs = Utility.Instance.SolveNorettings.RefreshTokenExpiredAt;

                // RefreshTokenExpiredAt is Unix milliseconds. A value of 0 or less means no stored
                // refresh token; that branch only logs and clears loading.
                if (rtExpMs > 0)
                {
                    // Bail early if refresh token is already expired locally — calling refresh-token
                    // API would just yield success=0 ("token expired").
                    var rtExp = DateTimeOffset.FromUnixTimeMilliseconds(rtExpMs).UtcDateTime;
                    // Both sides are UTC. For example, an expiry 90000 ms before now gives agoMin
                    // 1.5, which is logged as "1.5 min ago".
                    if (rtExp < DateTime.UtcNow)
                    {
                        var agoMin = (DateTime.UtcNow - rtExp).TotalMinutes;
                        Log.Warning("[RefreshToken] webview-refresh: bail — refresh token expired locally {AgoMin:F1} min ago. Showing session-expired dialog and logging out.", agoMin);
                        Utility.Instance.NotifySessionExpiredFromApi("WebviewViewModel.RequestRefreshToken (bail-rt-expired)", 0, 0, $"refresh token expired locally {agoMin:F1} min ago");
                        isLoading = false;
                        await Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "การเชื่อมต่อหมดอายุ กรุณาเข้าสู่ระบบใหม่อีกครั้ง", "");
                        // The alert is awaited first, so local data is cleared only after the user
                        // closes it. Cache clearing is broadcast next, then the ContentRegion is
                        // sent to LoginView. The refresh-failure path repeats the same order.
                        await Utility.Instance.ClearDataLogoutAsync();
                        _ea.GetEvent<ClearCacheSentEvent>().Publish();
                        _regionManager.RequestNavigate("ContentRegion", "LoginView");
                        return;
                    }

                    // Success needs both success == 1 and a non-null data block; anything else
                    // goes to the logout branch.
                    var responseRefreshToken = await Utility.Instance.RefreshTokenAsync(refreshToken);
                    if (responseRefreshToken.success == 1 && responseRefreshToken.data != null)
                    {
                        // The new token pair is stored before it is sent to the page, so native
                        // requests and the page agree on the session.
                        await Utility.Instance.SetTokenAsync(responseRefreshToken.data.token, responseRefreshToken.data.token_expired_at, responseRefreshToken.data.refresh_token, responseRefreshToken.data.refresh_token_expired_at);
                        Log.Information("[RefreshToken] webview-refresh: OK, sent new token to webview");
                        var strData = JsonConvert.SerializeObject(responseRefreshToken.data);
                        // receiveToken receives the serialized data as text inside a quoted JS
                        // string, not as an object. A delay of 0 means the call is skipped if the
                        // page is not ready right now.
                        ExecuteScript($"receiveToken('{strData}')", 0);
                    }
                    else
                    {
                        Log.Warning("[RefreshToken] webview-refresh: FAILED success={Success} message={Message}. Showing session-expired dialog and logging out.", responseRefreshToken.success, responseRefreshToken.message);
                        Utility.Instance.NotifySessionExpiredFromApi("WebviewViewModel.RequestRefreshToken (refresh-failed)", 0, responseRefreshToken.success, responseRefreshToken.message);
                        isLoading = false;
                        await Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "ไม่สามารถรีเฟรชโทเค็นได้ กรุณาเข้าสู่ระบบใหม่อีกครั้ง", "");
                        await Utility.Instance.ClearDataLogoutAsync();
                        _ea.GetEvent<ClearCacheSentEvent>().Publish();
                        _regionManager.RequestNavigate("ContentRegion", "LoginView");
                        return;
                    }
                }
                else
                {
                    Log.Warning("[RefreshToken] webview-refresh: skipped — RefreshTokenExpiredAt<=0 (no refresh token stored). No dialog shown.");
                }
                isLoading = false;
            }
            catch (Exception ex)
            {
                // Exceptions, including a failed HTTP call, are only logged: no dialog, no logout,
                // and the page gets no token.
                Log.Error(ex, "[RefreshToken] webview-refresh: EXCEPTION type={Type} — silent failure, no dialog shown.", ex.GetType().Name);
                isLoading = false;
            }
        }

        /// <summary>
        /// Loads a clock-schedule summary by id and shows it in the ReportSaleProductDailyView
        /// dialog as a "ReportTimeStamp" report.
        /// </summary>
        private async void OpenSummarySchedule(string id)
        {
            // A second request arriving while the first is loading is ignored, not queued.
            if (_isOpeningSummarySchedule)
            {
                return;
            }

            // Returns before the guard is set, so a blank id never blocks a later request.
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            _isOpeningSummarySchedule = true;

            try
            {
                var summaryClockScheduleAsync = await _repository.LoadSummaryClockScheduleAsync(id, true);

                var summaryClockSchedule = summaryClockScheduleAsync.data;

                var p = new DialogParameters();
                p.Add("ReportType", "ReportTimeStamp");
                p.Add("SummaryClockSchedule", summaryClockSchedule);
                p.Add("ClockScheduleId", id);

                // The OK branch of the callback is empty; the dialog result does not change any
                // state here.
                _dialogService.ShowDialogSafe("ReportSaleProductDailyView", p, result =>
                {
                    if (result.Result == ButtonResult.OK)
                    {
                    }
                });
            }
            catch (Exception ex)
            {
                _log.Error(ex, "OpenSummarySchedule Error");
                await Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "");
            }
            finally
            {
                // Runs after both success and failure, so an error never leaves the guard stuck.
                _isOpeningSummarySchedule = false;
            }
        }

        /// <summary>
        /// Sends a paused product back to the page with the weight info it already carries, through
        /// the truck-scale script path.
        /// </summary>
        private void OpenPausedWeightHistory(Product product)
        {
            AddTruckWeightProducttoWebView(product, product.weight_info);
        }

        /// <summary>
        /// Public so it can also be called directly. It replaces the shop and pushes it to the
        /// notification hook only when a browser exists.
        /// </summary>
        public void ChangeBranchReceived(ChangeBranchData branchData)
        {
            ShopSetting = branchData.shop;
            if (WebBrowser != null && ShopSetting != null)
            {
                this.WebviewLineNotificationHook.setShopSetting(this.ShopSetting);
            }
        }

        /// <summary>
        /// Answers the page's request for the saved paused buy. It calls swiftToSetPauseBuy at
        /// once, without the readiness polling that ExcuteScriptSetPauseBuy uses. A missing record
        /// just returns, and errors, such as a null browser, are swallowed.
        /// </summary>
        private async void OnRequestPauseBuy()
        {
            try
            {
                var pendingBuyData = await SQLiteHelper.Instance.GetPauseBuy();

                if(pendingBuyData == null)
                {
                    if(Utility.Instance.isDebugMode)
                    {
                        _log.Information("ExcuteScriptSetPauseBuy: No pause buy data found");
                    }
                    return;
                }
                var data = pendingBuyData.data;

                // data is stored JSON text. Serializing the string again makes it a JS string
                // literal, so {"a":1} arrives as "{\"a\":1}" and the page receives text, not an
                // object.
                await WebBrowser.EvaluateScriptAsync($"swiftToSetPauseBuy({JsonConvert.SerializeObject(data)})");
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Stores the page's paused buy under the fixed id "1", so every save addresses the same
        /// record. Blank data returns before a transaction is opened.
        /// </summary>
        private async void OnSavePauseBuy(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                return;
            }

            var pauseBuy = new PauseBuy
            {
                id = "1",
                data = data
            };

            // Obtained outside the try. A failure inside SetPauseBuy rolls it back through
            // TryRollback, which is given the file logger.
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                await SQLiteHelper.Instance.SetPauseBuy(pauseBuy, trans);

                trans.Commit();
            }
            catch (Exception)
            {
                trans.TryRollback(_log);
            }

        }

        /// <summary>
        /// Reads the Thai national ID card through the reader and returns its fields to the page.
        /// CardID and PersonType are sent empty. The two *Optional flags are true when the card's
        /// optional date text is not blank. Any reader failure is swallowed and the page gets no
        /// response.
        /// </summary>
        private async void OnRequestSmartCard()
        {
            try
            {
                var tha = new ThaiNationalIDCardReader();
                var personalPhoto = await tha.GetPersonalPhotoAsync();

                var smartCard = new
                {
                    success = 1,
                    data = new
                    {
                        ADDRESS_1 = personalPhoto.AddressInfo.ToString(),
                        BIRTH_DATE = Utility.Instance.GetDateTimeCurrent(personalPhoto.DateOfBirth),
                        CardID = "",
                        ExpDate = Utility.Instance.GetDateTimeCurrent(personalPhoto.ExpireDate),
                        Gender = personalPhoto.Sex,
                        OrganCitizen = Utility.Instance.GetDateTimeCurrent(personalPhoto.IssueDate),
                        OrganCitizenEng = personalPhoto.Issuer,
                        OrganID = personalPhoto.IssueCode,
                        PERSONAL_NAME = personalPhoto.EnglishPersonalInfo.ToString(),
                        PERSONAL_NAME_1 = personalPhoto.ThaiPersonalInfo.ToString(),
                        PersonID = personalPhoto.CitizenID,
                        PersonType = "",
                        DateOfBirthOptional = !string.IsNullOrWhiteSpace(personalPhoto.DateOfBirthOptional),
                        ExpireDateOptional = !string.IsNullOrWhiteSpace(personalPhoto.ExpireDateOptional)
                    },
                    image = personalPhoto.Photo
                };

                // The photo travels beside data as image, not inside it.
                OnResponseSmartCard(smartCard);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The body is serialized twice: first to JSON, then that JSON text into a quoted JS
        /// string. For example {success:1} becomes "{\"success\":1}", so responseSmartCard receives
        /// a string to parse. A delay of 0 drops the call if the page is not ready.
        /// </summary>
        private void OnResponseSmartCard(object body)
        {
            ExecuteScript($"responseSmartCard({JsonConvert.SerializeObject(JsonConvert.SerializeObject(body))})", 0);
        }

        /// <summary>
        /// Forwards the language code unchanged; the mapping to a web locale happens in
        /// swiftToSetLanguage.
        /// </summary>
        private void ChangeLanguageToFrontEnd(string lang)
        {
            swiftToSetLanguage(lang);
        }

        /// <summary>
        /// Dispatches ShopSentEvent messages by name. Some set the address or reload the page, some
        /// run page scripts or browser navigation, some reload data, and any unknown name re-sends
        /// the language. Exceptions are logged to the file and shown as an error toast.
        /// </summary>
        private async void ReceiveAddress(StringData body)
        {
            try
            {
                // Stored before the null check, so OnLoadDataAsync sees this message even if it
                // has no name.
                pendingActionData = body;

                if (body == null || string.IsNullOrEmpty(body.name))
                {
                    return;
                }

                // An "Address" message with a blank value fails this test, matches none of the
                // names below, and reaches the final else, which re-sends the language.
                if (body.name.Equals("Address") && !string.IsNullOrWhiteSpace(body.value))
                {
                    Address = body.value;
                    return;
                }

                if (body.name.Equals("RefreshShopWebview"))
                {
                    if (string.IsNullOrWhiteSpace(WebBrowser.Address))
                    {
                        return;
                    }

                    var tempAddress = WebBrowser.Address;
                    // Example: an address ending in /core/shop/buy?tab=2 splits into a prefix and
                    // "shop/buy?tab=2". Addresses without "/core/" give one part and return early.
                    var tempAddressSplit = WebBrowser.Address.Split(new string[] { "/core/" }, StringSplitOptions.None);
                    if (tempAddressSplit.Length < 2)
                    {
                        return;
                    }
                    // Drops the query string, so page becomes "shop/buy" in that example.
                    var tempPage = tempAddressSplit[1].Split(new char[] { '?' });
                    var page = tempPage[0];
                    tempAddress = await Utility.Instance.GetBaseAddressWebview("&page=/core/" + page);

                    // Polls every 0.6 s until the page can run scripts, then reloads the current
                    // page without ignoring the cache.
                    var dispatch1 = new DispatcherTimer();
                    dispatch1.Interval = TimeSpan.FromSeconds(0.6);
                    dispatch1.Tick += (sender1, e1) =>
                    {
                        if (WebBrowser != null && isMainFrame && WebBrowser.CanExecuteJavascriptInMainFrame)
                        {
                            dispatch1.Stop();
                            WebBrowser.Reload(false);
                        }
                    };
                    dispatch1.Start();
                }
                else if (body.name.Equals("ToggleWebviewSlideMenu"))
                {
                    // Runs only if the page is ready right now; otherwise the toggle is skipped.
                    ExecuteScript($"nativeCallToggleSlideMenu()", 0);
                }
                else if (body.name.Equals("NavigateBackWebview"))
                {
                    // The null-conditional chain turns a missing browser into a no-op instead of
                    // an exception.
                    WebBrowser?.GetBrowser()?.GoBack();
                }
                else if (body.name.Equals("NavigateForwardWebview"))
                {
                    WebBrowser?.GetBrowser()?.GoForward();
                }
                else if (body.name.Equals("ChangeBranch"))
                {
                    // OnLoadDataAsync runs up to its first await and returns a task that is not
                    // awaited. The OpenMenu poller starts meanwhile and selects the shop menu on a
                    // later tick once the page can run scripts.
                    OnLoadDataAsync();
                    OpenMenu("core/shop", 0.6);
                }
                else if (body.name.Equals("OpenMenu"))
                {
                    // The requested menu reaches the page through pendingActionData, which
                    // OnLoadDataAsync turns into a page= parameter. HideLoading only clears the
                    // indicator once the page is ready.
                    OnLoadDataAsync();
                    HideLoading();
                }
                else if (body.name.Equals("OpenMenuDirectly"))
                {
                    // With delay 0 the script is dropped if the page is not ready, but OpenMenu
                    // clears isLoading either way.
                    OpenMenu(body.value, 0);
                }
                else
                {
                    // Any unrecognised name, including the blank-value "Address" case, re-applies
                    // the current language after InitialLanguage's two-second wait.
                    InitialLanguage();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "ReceiveAddress Error");
                Utility.Instance.ShowToast(ex.Message, ToastMessageType.Error);
            }
        }

        /// <summary>
        /// Same body as OnOpenDigitalScale: edits also open the scale dialog in shop-buy mode. In
        /// truck mode, the product's existing weight_info is passed as the item being edited.
        /// </summary>
        private void OnEditDigitalScaleWeightInfo(string productJSON)
        {
            try
            {
                // Nulls in the JSON leave Product defaults untouched, and unknown properties are
                // ignored instead of failing.
                var json = JsonConvert.DeserializeObject<Product>(productJSON, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                });

                OnAddProductDigitalScaleToOrder(json, isShopBuyMode: true);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }
        }

        /// <summary>
        /// Parses the product sent by the page and opens the scale dialog for it. Parse or dialog
        /// errors are shown in a WinForms MessageBox.
        /// </summary>
        private void OnOpenDigitalScale(string productJSON)
        {
            try
            {
                var json = JsonConvert.DeserializeObject<Product>(productJSON, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                });

                OnAddProductDigitalScaleToOrder(json, isShopBuyMode: true);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }
        }

        /// <summary>
        /// Polls every 0.5 s and clears isLoading only once the browser can run scripts in the main
        /// frame. Like the other pollers here, it stops only when that check passes.
        /// </summary>
        private void HideLoading()
        {
            var dispatch1 = new DispatcherTimer();
            dispatch1.Interval = TimeSpan.FromSeconds(0.5);
            dispatch1.Tick += (sender1, e1) =>
            {
                if (WebBrowser != null && isMainFrame && WebBrowser.CanExecuteJavascriptInMainFrame)
                {
                    dispatch1.Stop();
                    isLoading = false;
                }
            };
            dispatch1.Start();
        }

        /// <summary>
        /// With delay 0 the script runs only if the page is ready now and is otherwise dropped.
        /// With a delay, the first try waits one interval and then retries every interval until
        /// ready. Every call in this class passes 0.
        /// </summary>
        private void ExecuteScript(string function, double delay = 0.6)
        {
            if (delay == 0)
            {
                if (WebBrowser != null && isMainFrame && WebBrowser.CanExecuteJavascriptInMainFrame)
                {
                    WebBrowser.ExecuteScriptAsync(function);
                }
            }
            else
            {
                // A new timer is built per call, so several queued scripts each poll on their own
                // and may run in either order once the page is ready.
                var dispatch1 = new DispatcherTimer();
                dispatch1.Interval = TimeSpan.FromSeconds(delay);
                dispatch1.Tick += (sender1, e1) =>
                {
                    if (WebBrowser != null && isMainFrame && WebBrowser.CanExecuteJavascriptInMainFrame)
                    {
                        dispatch1.Stop();
                        WebBrowser.ExecuteScriptAsync(function);
                    }
                };
                dispatch1.Start();
            }
        }

        /// <summary>
        /// Selects a web menu by path through swiftToSelectMenu. The path is placed inside single
        /// quotes in the script.
        /// </summary>
        private void OpenMenu(string menu, double delay = 0.6)
        {
            // The immediate path clears isLoading even when the script was skipped because the
            // page was not ready. The delayed path clears it only after the script is sent.
            if (delay == 0)
            {
                ExecuteScript($"swiftToSelectMenu('{menu}')", 0);
                isLoading = false;
            }
            else
            {
                var dispatch1 = new DispatcherTimer();
                dispatch1.Interval = TimeSpan.FromSeconds(delay);
                dispatch1.Tick += (sender1, e1) =>
                {
                    if (WebBrowser != null && isMainFrame && WebBrowser.CanExecuteJavascriptInMainFrame)
                    {
                        dispatch1.Stop();
                        WebBrowser.ExecuteScriptAsync($"swiftToSelectMenu('{menu}')");
                        isLoading = false;
                    }
                };
                dispatch1.Start();
            }
        }

        /// <summary>
        /// Sends a normal scale reading to the page, picking the JS function from the page address
        /// at the time of the tick. callback.product is already JSON text, so serializing it again
        /// hands the page a string literal. The weight goes inside single quotes.
        /// </summary>
        private void ExcuteScriptDigitalScale(DigitalScaleCallback callback)
        {
            var dispatch1 = new DispatcherTimer();
            dispatch1.Interval = TimeSpan.FromSeconds(0.6);
            dispatch1.Tick += (sender1, e1) =>
            {
                if (WebBrowser != null && isMainFrame && WebBrowser.CanExecuteJavascriptInMainFrame)
                {
                    dispatch1.Stop();
                    var address = WebBrowser.Address;
                    // Quotation pages use receiveDigitalScaleValue; every other page is treated as
                    // shop-buy.
                    if (address.Contains("shop/quotation"))
                    {
                        WebBrowser.ExecuteScriptAsync($"receiveDigitalScaleValue({JsonConvert.SerializeObject(callback.product)}, '{callback.weight}')");
                    }
                    else
                    {
                        // The three-argument form is used only when the weight-deduction helper
                        // produced text; that text is also sent as a JS string.
                        if (string.IsNullOrEmpty(callback.weightAdjustment))
                            WebBrowser.ExecuteScriptAsync($"receiveDigitalScaleValueForShopBuy({JsonConvert.SerializeObject(callback.product)}, '{callback.weight}')");
                        else
                            WebBrowser.ExecuteScriptAsync($"receiveDigitalScaleValueForShopBuy({JsonConvert.SerializeObject(callback.product)}, '{callback.weight}', {JsonConvert.SerializeObject(callback.weightAdjustment)})");
                    }
                }
            };
            dispatch1.Start();
        }

        /// <summary>
        /// Truck-scale counterpart of ExcuteScriptDigitalScale with three targets chosen by
        /// address: quotation pages get the net weight, weighting-receipt pages get the weight
        /// info, and all other pages get the shop-buy weight-info call.
        /// </summary>
        private void ExcuteScriptDigitalScaleTruck(DigitalScaleTruckCallback callback)
        {
            var dispatch1 = new DispatcherTimer();
            dispatch1.Interval = TimeSpan.FromSeconds(0.6);
            dispatch1.Tick += (sender1, e1) =>
            {
                if (WebBrowser != null && isMainFrame && WebBrowser.CanExecuteJavascriptInMainFrame)
                {
                    dispatch1.Stop();
                    var address = WebBrowser.Address;
                    if (address.Contains("shop/quotation"))
                    {
                        WebBrowser.ExecuteScriptAsync($"receiveDigitalScaleValue({JsonConvert.SerializeObject(callback.product)}, '{callback.weight}')");
                    }
                    else if (address.Contains("core/shop/weighting-receipt")) 
                    {
                        // weightInfo is JSON text, so serializing it again passes the page a
                        // string literal, the same way as the product.
                        WebBrowser.ExecuteScriptAsync($"receiveDigitalScaleValueForWeightReceipt({JsonConvert.SerializeObject(callback.product)}, {JsonConvert.SerializeObject(callback.weightInfo)})");
                    }
                    else
                    {
                        WebBrowser.ExecuteScriptAsync($"receiveDigitalScaleWeightInfoValueForShopBuy({JsonConvert.SerializeObject(callback.product)}, {JsonConvert.SerializeObject(callback.weightInfo)})");
                    }
                }
            };
            dispatch1.Start();
        }

        /// <summary>
        /// Started on every FrameLoadEnd, for sub-frames too, so each load starts its own poller
        /// with its own retry count. It reads the saved paused buy once, then polls every 0.6 s
        /// until the page defines swiftToSetPauseBuy, and sends the data then. Errors are logged
        /// only in debug mode.
        /// </summary>
        private async void ExcuteScriptSetPauseBuy()
        {
            try
            {
                if (Utility.Instance.isDebugMode)
                {
                    _log.Error("ExcuteScriptSetPauseBuy: Started");
                }

                // Read once before polling, so a pause saved while this poller runs is not picked
                // up by it.
                var pendingBuyData = await SQLiteHelper.Instance.GetPauseBuy();

                if(pendingBuyData == null)
                {
                    if(Utility.Instance.isDebugMode)
                    {
                        _log.Information("ExcuteScriptSetPauseBuy: No pause buy data found");
                    }
                    return;
                }

                var data = pendingBuyData.data;

                if(Utility.Instance.isDebugMode)
                {
                    _log.Information("ExcuteScriptSetPauseBuy: Found pause buy data, attempting to send to WebView");
                }

                // Retry mechanism
                var maxRetries = 5;
                // One counter is shared by all the checks below. Ticks that fail for a missing
                // browser, frame or JS context use up the same five retries as the function check.
                var currentRetry = 0;

                // With an interval of 0.6 s and five retries, a function that never appears is
                // checked on six ticks, from 0.6 s to 3.6 s, then the poller stops.
                var dispatch1 = new DispatcherTimer();
                dispatch1.Interval = TimeSpan.FromSeconds(0.6);
                dispatch1.Tick += async (sender1, e1) =>
                {
                    try
                    {
                        // This is the only readiness check that stops the poller itself when
                        // retries run out.
                        if (WebBrowser == null)
                        {
                            if(Utility.Instance.isDebugMode)
                            {
                                _log.Warning("ExcuteScriptSetPauseBuy: WebBrowser is null");
                            }
                            if (currentRetry < maxRetries)
                            {
                                currentRetry++;
                                if(Utility.Instance.isDebugMode)
                                {
                                    _log.Information($"ExcuteScriptSetPauseBuy: Retrying... attempt {currentRetry}/{maxRetries}");
                                }
                                return; // Wait for next tick
                            }
                            else
                            {
                                dispatch1.Stop();
                                if(Utility.Instance.isDebugMode)
                                {
                                    _log.Error("ExcuteScriptSetPauseBuy: Max retries reached, WebBrowser still null");
                                }
                                return;
                            }
                        }

                        // Check if we're in main frame
                        if (!isMainFrame)
                        {
                            if(Utility.Instance.isDebugMode)
                            {
                                _log.Warning("ExcuteScriptSetPauseBuy: Not in main frame");
                            }
                            // Once retries are used up, not being in the main frame no longer
                            // waits; the tick goes on to the function check anyway.
                            if (currentRetry < maxRetries)
                            {
                                currentRetry++;
                                return; // Wait for next tick
                            }
                        }

                        // Check if JavaScript can be executed
                        if (!WebBrowser.CanExecuteJavascriptInMainFrame)
                        {
                            if(Utility.Instance.isDebugMode)
                            {
                                _log.Warning("ExcuteScriptSetPauseBuy: Cannot execute JavaScript in main frame");
                            }
                            // Same as the frame check: after five retries the tick still tries
                            // EvaluateScriptAsync below.
                            if (currentRetry < maxRetries)
                            {
                                currentRetry++;
                                return; // Wait for next tick
                            }
                        }

                        // Check if function exists
                        var checkScript = @"
                            (function() {
                                return typeof swiftToSetPauseBuy === 'function';
                            })()
                        ";

                        // typeof gives a boolean without throwing when the function is undefined,
                        // so the check itself never fails on a page without it.
                        var checkResult = await WebBrowser.EvaluateScriptAsync(checkScript);

                        if (checkResult.Success && (bool)checkResult.Result)
                        {
                            // Stopped before the second await, so later ticks cannot send the data
                            // again once the function is found.
                            dispatch1.Stop();

                            // Now execute the actual script
                            var executeResult = await WebBrowser.EvaluateScriptAsync($"swiftToSetPauseBuy({JsonConvert.SerializeObject(data)})");

                            if (executeResult.Success)
                            {
                                if(Utility.Instance.isDebugMode)
                                {
                                    _log.Information("ExcuteScriptSetPauseBuy: Successfully sent pause buy data to WebView, " + Utility.Instance.SerializeObject(executeResult));
                                }
                            }
                            else
                            {
                                if(Utility.Instance.isDebugMode)
                                {
                                    _log.Error("ExcuteScriptSetPauseBuy: Failed to execute script: " + executeResult.Message);
                                }
                            }
                        }
                        else
                        {
                            if(Utility.Instance.isDebugMode)
                            {
                                _log.Warning($"ExcuteScriptSetPauseBuy: swiftToSetPauseBuy function not found in WebView (attempt {currentRetry + 1}/{maxRetries})");
                            }

                            // On the sixth missing-function tick, currentRetry is already 5 and
                            // the poller stops.
                            if (currentRetry < maxRetries)
                            {
                                currentRetry++;
                                if(Utility.Instance.isDebugMode)
                                {
                                    _log.Information($"ExcuteScriptSetPauseBuy: Retrying... attempt {currentRetry}/{maxRetries}");
                                }
                            }
                            else
                            {
                                dispatch1.Stop();
                                if(Utility.Instance.isDebugMode)
                                {
                                    _log.Error("ExcuteScriptSetPauseBuy: Max retries reached, function still not available");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if(Utility.Instance.isDebugMode)
                        {
                            _log.Error("ExcuteScriptSetPauseBuy Timer Tick Error: " + ex.Message);
                        }
                        // Any exception in a tick ends this poller for good. The next frame load
                        // starts a fresh one.
                        dispatch1.Stop();
                    }
                };
                dispatch1.Start();
            }
            catch (Exception ex)
            {
                if(Utility.Instance.isDebugMode)
                {
                    _log.Error(ex, "ExcuteScriptSetPauseBuy Error");
                }
            }
        }

        /// <summary>
        /// Waits until the page can run scripts and then does three things in one tick: sets the
        /// web locale, pushes the weight-sticker setting and clears isLoading.
        /// </summary>
        private void swiftToSetLanguage(string lang)
        {
            var dispatch1 = new DispatcherTimer();
            dispatch1.Interval = TimeSpan.FromSeconds(0.6);
            dispatch1.Tick += (sender1, e1) =>
            {
                if (WebBrowser != null && isMainFrame && WebBrowser.CanExecuteJavascriptInMainFrame)
                {
                    dispatch1.Stop();
                    // The initial "en" is always replaced by the switch; its default case passes
                    // the code through unchanged.
                    string locale = "en";
                    // Only two codes differ on the web side: "cn" becomes "zh" and "mm" becomes
                    // "my". For example, "th" stays "th".
                    switch (lang)
                    {
                        case "cn":
                            locale = "zh";
                            break;
                        case "mm":
                            locale = "my";
                            break;
                        default:
                            locale = lang;
                            break;
                    }
                    WebBrowser.ExecuteScriptAsync($"swiftToSetLanguage('{locale}')");
                    // Runs in the same tick as the readiness check above, so
                    // PushWeightStickerSetting's own check passes here.
                    PushWeightStickerSetting();
                    isLoading = false;
                }
            };
            dispatch1.Start();
        }

        /// <summary>
        /// Sends the barcode weight-sticker layout to the page. It is called after every language
        /// change and on ScanBarcodeSettingsSentEvent. It returns silently if the settings or a
        /// ready page are missing, and errors are only logged.
        /// </summary>
        private void PushWeightStickerSetting()
        {
            try
            {
                var settings = Utility.Instance.SolveNorettings;
                // Has no polling: a settings event that arrives while the page is loading is
                // skipped and only applied on the next language push.
                if (settings == null || WebBrowser == null || !isMainFrame || !WebBrowser.CanExecuteJavascriptInMainFrame)
                {
                    return;
                }

                // Example: ProductCodeDigit 5 gives product_code_digit "5" and
                // number_digit_of_weight "6" (11 − 5). All three values are sent as strings.
                var payload = JsonConvert.SerializeObject(new
                {
                    scanBarcodeType = settings.ScanBarcodeType.ToString(),
                    product_code_digit = settings.ProductCodeDigit.ToString(),
                    number_digit_of_weight = (11 - settings.ProductCodeDigit).ToString()
                });

                // The payload JSON is placed inside single quotes, so the page receives it as
                // text.
                WebBrowser.ExecuteScriptAsync($"swiftToInjectShopGeneralSetting('NATIVE_TO_ANGULAR_WEIGHT_STICKER_SETTING', '{payload}')");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "PushWeightStickerSetting Error");
            }
        }

        /// <summary>
        /// Builds and sets the webview Address. On the way it decides whether the local webapp
        /// server is used, reads the CCTV, scale and cash-register settings, stages the
        /// storage-restore script and maps pendingActionData to a start page. Any exception becomes
        /// an alert dialog, and Address is left unchanged.
        /// </summary>
        private async Task OnLoadDataAsync()
        {
            try
            {
                // From here on, the SolveNorettings property is set, which PlaySoundPaymentSuccess
                // and OnAddProductDigitalScaleToOrder depend on.
                SolveNorettings = Utility.Instance.SolveNorettings;

                var isEnablePrivateConnect = SolveNorettings.isEnablePrivateConnect;

                // In "DigitalScale" mode the scale counts as connected only when a COM port is
                // set. Example: isEnableDigitalScale true, mode "DigitalScale", blank port gives
                // no settingDigitalScaleEnable parameter.
                var isConnectedDigitalScale = SolveNorettings.DigitalScaleModeType.Equals("DigitalScale") && !string.IsNullOrWhiteSpace(SolveNorettings.PortCOMDigitalScale);

                // Any other mode counts as connected without a port check.
                var isConnectedSerialScale = !SolveNorettings.DigitalScaleModeType.Equals("DigitalScale");

                var isEnableDigitalScale = SolveNorettings.isEnableDigitalScale && (isConnectedDigitalScale || isConnectedSerialScale);

                var isEnableTruckMode = SolveNorettings.isEnableTruckMode;

                var settingCCTVEnable = "";
                // Only the first stored CCTV entry decides the flag. With no entries, no
                // settingCCTVEnable parameter is added.
                var cctvConfigs = await DatabaseServices.SQLiteHelper.Instance.GetCCTVList();
                if (cctvConfigs.Count > 0)
                {
                    var isEnable = cctvConfigs[0].isEnable ? "true" : "false";
                    settingCCTVEnable = $"&settingCCTVEnable={isEnable}";
                }

                // The local webapp server is considered only when it is enabled and private
                // connect is off.
                if (SolveNorettings.ExtraSettingsObj != null && SolveNorettings.ExtraSettingsObj.isEnableLocalWebserver && !SolveNorettings.isEnablePrivateConnect)
                {
                    // The branches below are tried in order, and the first match decides whether
                    // the local copy is used this session.
                    var meta = LocalWebviewServer.Instance.LoadMeta();
                    bool useFreshLocal = false;
                    string staleReason = null;

                    // "ห้ามอัพเดต (ใช้แบบออฟไลน์)" — bypass all update logic; if there's extracted content
                    // on disk, just use it. No HEAD check, no retention window, no background download.
                    if (LocalWebServerSettingViewModel.IsNeverUpdateAvailable
                        && SolveNorettings.ExtraSettingsObj.localWebserverRetentionHours < 0
                        && LocalWebviewServer.Instance.IsContentAvailable())
                    {
                        // The never-update case needs three things at once: the option available,
                        // a negative retention value and content already on disk. It ignores the
                        // meta file.
                        useFreshLocal = true;
                        Log.Information("LocalWebviewServer: Updates disabled by setting, using local webapp as-is (meta={HasMeta})", meta != null);
                    }
                    else if (meta == null)
                    {
                        staleReason = "no meta file (first run or upgrade from time-based version)";
                    }
                    else if (!LocalWebviewServer.Instance.IsContentAvailable())
                    {
                        staleReason = "WebContent missing on disk";
                    }
                    else if (SolveNorettings.ExtraSettingsObj.localWebserverRetentionHours > 0
                        && DateTime.UtcNow - meta.DownloadedAtUtc < TimeSpan.FromHours(SolveNorettings.ExtraSettingsObj.localWebserverRetentionHours)
                        && DateTime.UtcNow >= meta.DownloadedAtUtc)
                    {
                        // Example: retention 24 h and a download 5 h ago skip the size check. A
                        // DownloadedAtUtc in the future fails the last test and falls through to
                        // the remote size check. A retention of 0 always checks.
                        useFreshLocal = true;
                        Log.Information("LocalWebviewServer: Within retention window ({Hours}h), skipping update check (downloadedAt={At:o})",
                            SolveNorettings.ExtraSettingsObj.localWebserverRetentionHours, meta.DownloadedAtUtc);
                    }
                    else
                    {
                        // A failed size fetch returns no value and the local copy is trusted. Only
                        // a size that differs from the stored ZipSize marks it stale.
                        var remoteSize = await LocalWebviewServer.Instance.FetchRemoteZipSizeAsync();
                        if (!remoteSize.HasValue)
                        {
                            useFreshLocal = true;
                            Log.Information("LocalWebviewServer: HEAD failed, trusting local webapp (size={Size}, downloadedAt={At:o})",
                                meta.ZipSize, meta.DownloadedAtUtc);
                        }
                        else if (remoteSize.Value == meta.ZipSize)
                        {
                            useFreshLocal = true;
                            Log.Information("LocalWebviewServer: Local webapp is fresh (size={Size}, downloadedAt={At:o})",
                                meta.ZipSize, meta.DownloadedAtUtc);
                        }
                        else
                        {
                            staleReason = $"zip size differs (meta={meta.ZipSize}, remote={remoteSize.Value})";
                        }
                    }

                    if (useFreshLocal)
                    {
                        // Starts the server only if it is not already running. The stale branch
                        // does not stop a server that is already running.
                        if (!LocalWebviewServer.Instance.IsRunning)
                            LocalWebviewServer.Instance.StartServer();
                    }
                    else
                    {
                        Log.Information("LocalWebviewServer: Using online mode this session — {Reason}. Re-downloading in background.", staleReason);
                        // The download is not awaited, so navigation goes ahead at once on the
                        // online path. The result appears only as a toast.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await LocalWebviewServer.Instance.DownloadAndExtractAsync();
                                Utility.Instance.ShowToast("Local webapp download completed", ToastMessageType.Success);
                            }
                            catch (Exception)
                            {
                                Utility.Instance.ShowToast("Local webapp download failed", ToastMessageType.Error);
                            }
                        });
                    }
                }

                var baseUrlWebview = Utility.Instance.GetBaseUrlWebview();
                var token = SolveNorettings.Token;
                var tokenExpiredAt = SolveNorettings.TokenExpiredAt;
                var platform = "windows";
                var dbname = SolveNorettings.DBName;
                var clearLocalStorage = "&clear=true";
                var cashRegister = "";

                // Only the _id of the selected register is sent. A null deserialization result
                // omits the cash_register parameter.
                var cashRegisterModel = Utility.Instance.DeserializeObject<solbeto.Model.CashRegister>(SolveNorettings.SelectedCashRegister);

                if (cashRegisterModel != null)
                {
                    cashRegister = "&cash_register=" + cashRegisterModel._id;
                }

                var page = "";

                var enterMode = "";

                // Only these seven menu paths map to a page parameter. Any other value, or no
                // pending message, leaves page empty.
                if (pendingActionData != null && pendingActionData.value != null)
                {
                    if (pendingActionData.value.Equals("core/dashboard"))
                    {
                        page = "&page=dashboard";
                    }
                    else if (pendingActionData.value.Equals("core/stock"))
                    {
                        page = "&page=stock";
                    }
                    else if (pendingActionData.value.Equals("core/setting/general/ecommerce"))
                    {
                        page = "&page=ecommerce";
                    }
                    else if (pendingActionData.value.Equals("core/stock/purchaseorder/shop"))
                    {
                        page = "&page=shop_buy";
                    }
                    else if (pendingActionData.value.Equals("core/doc/alldoc"))
                    {
                        page = "&page=document";
                    }
                    else if (pendingActionData.value.Equals("core/shop"))
                    {
                        page = "&page=shop";
                    }
                    else if (pendingActionData.value.Equals("core/menu"))
                    {
                        page = "&page=menu";
                    }
                }

                // The enable flags add a query parameter only when true; otherwise nothing is
                // appended.
                var settingDigitalScale = isEnableDigitalScale ? "&settingDigitalScaleEnable=true" : "";
                var settingWeightingReceipt = isEnableTruckMode ? "&settingDigitalScaleEnable=true" : "";

                var backendURL = "";

                // In private-connect mode the page is given the native backend URL. The
                // local-server block above is skipped in that mode.
                if (isEnablePrivateConnect)
                {
                    var urltemp = Utility.Instance.GetBaseURL();
                    // Drops the last character of GetBaseURL's result, so a value ending in "/" is
                    // sent without the slash.
                    backendURL = "&backendURL=" + urltemp.Substring(0, urltemp.Length - 1);
                }

                // Stage any mirrored storage entries before navigation.
                await WebStorageMirrorService.InstallRestoreScriptAsync();

                // baseUrlWebview is a format template whose placeholders receive token, platform,
                // dbname, the clear flag, page and enterMode in that order. enterMode is always
                // empty here.
                var addressTemp = string.Format(baseUrlWebview, token, platform, dbname, clearLocalStorage, page, enterMode);
                var tokenExpiredTemp = $"&token_expired_at={tokenExpiredAt}";
                // Every extra parameter already begins with "&", so the empty ones simply vanish
                // from the final URL.
                Address = string.Format("{0}{1}{2}&version={3}{4}{5}{6}{7}", addressTemp, tokenExpiredTemp, cashRegister, Utility.Instance.Version, backendURL, settingDigitalScale, settingCCTVEnable, settingWeightingReceipt);

                // Queued after Address changes, so the language script waits for the new page
                // rather than the old one.
                InitialLanguage();

            }
            catch (Exception ex)
            {
                await Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "");
            }
        }

        /// <summary>
        /// Async void: waits two seconds, then starts swiftToSetLanguage's poller with the current
        /// app language lower-cased. Errors are logged to the file only.
        /// </summary>
        private async void InitialLanguage()
        {
            try
            {
                // The wait lets a navigation triggered just before begin, so the poller does not
                // fire on the page being replaced.
                await Task.Delay(2000);
                swiftToSetLanguage(Utility.Instance.CurrentLanguageCode.ToLower());
            }
            catch (Exception ex)
            {
                _log.Error(ex, "InitialLanguage Error");
            }
        }

        /// <summary>
        /// Runs the one-time browser wiring when WebBrowser is assigned: JS object bindings, frame
        /// load hooks, download handler and session-code injection. The frame hooks are lambdas and
        /// stay attached to that browser.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "WebBrowser":
                    if (WebBrowser != null)
                    {
                        // Legacy binding makes the registered objects available to page scripts
                        // without them calling bind first, and it must be enabled before Register.
                        WebBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
                        // All four objects are registered as async bindings, so page calls into
                        // them return promises.
                        WebBrowser.JavascriptObjectRepository.Register("manangerReceipt", new ManagerReceipt(_ea), true, null);
                        WebBrowser.JavascriptObjectRepository.Register("windowsCustomerDisplay", new WindowsCustomerDisplay(), true, null);
                        WebBrowser.JavascriptObjectRepository.Register("windowWebViewLineNotificationHook", WebviewLineNotificationHook, true, null);
                        WebBrowser.JavascriptObjectRepository.Register("windowWebViewGeneralUpdate", new WindowWebviewGeneralUpdate(_ea), true, null);
                        WebStorageMirrorService.Attach(WebBrowser);
                        WebBrowser.FrameLoadStart += (s, args) =>
                        {
                            if (args.Frame.IsMain)
                            {
                                WebStorageMirrorService.OnMainFrameStart(args.Frame);
                            }
                            // Any frame starting, main or sub-frame, blocks the script pollers
                            // until a main frame finishes. The shop tabs are told the webview is
                            // loading.
                            isMainFrame = false;
                            _ea.GetEvent<ShopTabsSentEvent>().Publish(new StringData { name = "isLoadingWebview", value = "true" });
                        };

                        WebBrowser.FrameLoadEnd += (s, args) =>
                        {
                            // Taken from the frame that just ended, so a sub-frame finishing last
                            // leaves the pollers waiting.
                            isMainFrame = args.Frame.IsMain;
                            _ea.GetEvent<ShopTabsSentEvent>().Publish(new StringData { name = "isLoadingWebview", value = "false" });
                            if (args.Frame.IsMain)
                            {
                                WebStorageMirrorService.OnMainFrameEnd(args.Frame);
                                _ = WebStorageMirrorService.CaptureAsync();
                            }
                            // Runs for every finished frame, so each load offers the saved paused
                            // buy to the page again.
                            ExcuteScriptSetPauseBuy();
                        };

                        // Installs the custom download handler for files the page downloads.
                        WebBrowser.DownloadHandler = new Helper.DownloadHandler();

                        // If we're using ChromiumWebBrowser, monitor its initialization state
                        if (WebBrowser is ChromiumWebBrowser cfBrowser)
                        {
                            // Catches the case where the browser is assigned before its native
                            // part is created; the handler injects once initialization completes.
                            cfBrowser.IsBrowserInitializedChanged += OnWebBrowserInitializedChanged;
                        }

                        // Check immediately if browser is already initialized
                        if (WebBrowser.IsBrowserInitialized)
                        {
                            // Covers a browser that is already initialized, for which the changed
                            // event will not fire again.
                            InjectSessionCodeScript();
                            _ = WebStorageMirrorService.InstallRestoreScriptAsync();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Acts only when the browser has become initialized, and ignores the change back to false.
        /// </summary>
        private void OnWebBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (WebBrowser != null && WebBrowser.IsBrowserInitialized)
            {
                InjectSessionCodeScript();
                _ = WebStorageMirrorService.InstallRestoreScriptAsync();
            }
        }

        /// <summary>
        /// Registers a script through the DevTools Page.addScriptToEvaluateOnNewDocument method. It
        /// runs in every new document before the page's own scripts, so kSessionCode is in
        /// localStorage at page start.
        /// </summary>
        private async void InjectSessionCodeScript()
        {
            try
            {
                // The inner try/catch keeps pages where storage is blocked from throwing. The
                // session code sits inside single quotes in the script.
                var scriptSource = $"try {{ localStorage.setItem('kSessionCode', '{Utility.Instance.GetSessionCode()}'); }} catch (e) {{}}";
                var devToolsClient = WebBrowser.GetDevToolsClient();
                await devToolsClient.ExecuteDevToolsMethodAsync("Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object>
                {
                    { "source", scriptSource }
                });
            }
            catch (Exception ex)
            {
                _log.Error(ex, "InjectSessionCodeScript Error");
            }
        }

        /// <summary>
        /// Opens the weighing dialog for a product and sends the result to the page. Truck mode
        /// uses DigitalScaleTruckView and the weight-info path. Otherwise DigitalScaleView returns
        /// a single weight. The product is changed in place before the dialog opens.
        /// </summary>
        private void OnAddProductDigitalScaleToOrder(Product product, bool isShopBuyMode = false)
        {
            // Reads the SolveNorettings property, which only OnLoadDataAsync assigns.
            if (SolveNorettings.isEnableTruckMode)
            {
                DialogParameters p = new DialogParameters();
                product.price_before_update = product.price;
                product.cost_before_update = product.cost;
                product.status_digital_weight = true;
                // Truck mode keeps an existing weighing code, so editing a line reuses its
                // identity. A fresh GUID is made only when none exists.
                if (product.digital_weight_code == null)
                {
                    product.digital_weight_code = Guid.NewGuid().ToString();
                }
                // order_id always equals the weighing code, which ties the page's order line to
                // this weighing.
                product.order_id = product.digital_weight_code;
                p.Add("Product", product);
                p.Add("isShopBuyMode", isShopBuyMode);
                // When the product already carries weight info, it goes to the dialog as
                // WeightingEdit so the dialog opens in edit mode.
                if (product.weight_info != null)
                {
                    // edit weightinfo
                    p.Add("WeightingEdit", product.weight_info);
                }
                _dialogService.ShowDialogSafe("DigitalScaleTruckView", p, result =>
                {
                    if (result.Result == ButtonResult.OK)
                    {
                        // Weight info is sent to the page only on OK with a WeightInfo result.
                        // Cancel sends nothing.
                        if (result.Parameters.ContainsKey("WeightInfo"))
                        {
                            var weightInfo = result.Parameters.GetValue<WeightInfo>("WeightInfo");
                            AddTruckWeightProducttoWebView(product, weightInfo);
                        }
                    }
                });
            }
            else
            {
                DialogParameters p = new DialogParameters();
                product.price_before_update = product.price;
                product.cost_before_update = product.cost;
                product.status_digital_weight = true;
                // Unlike truck mode, a new code is always generated here, so each normal weighing
                // becomes a new order line identity.
                product.digital_weight_code = Guid.NewGuid().ToString();
                product.order_id = product.digital_weight_code;
                p.Add("Product", product);
                p.Add("isShopBuyMode", isShopBuyMode);
                _dialogService.ShowDialogSafe("DigitalScaleView", p, result =>
                {
                    if (result.Result == ButtonResult.OK)
                    {
                        try
                        {
                            if (result.Parameters.ContainsKey("Weight"))
                            {
                                // Example: a result Weight of 12.5 is sent as the string from
                                // qty.ToString(), along with the product JSON and any deduction
                                // text.
                                var qty = result.Parameters.GetValue<double>("Weight");
                                var callback = new DigitalScaleCallback
                                {
                                    product = JsonConvert.SerializeObject(product),
                                    weight = qty.ToString(),
                                    weightAdjustment = WeightDeductionProductHelper.ToWebJson(result.Parameters)
                                };

                                // Queued on the readiness poller; the page receives the reading
                                // once it can run scripts.
                                ExcuteScriptDigitalScale(callback);
                            }
                        }
                        catch (Exception ex)
                        {
                            Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "");
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Attaches the weight info to the product and sends both to the page through the truck
        /// script path. Errors become an alert dialog.
        /// </summary>
        private void AddTruckWeightProducttoWebView(Product product, WeightInfo weightInfo)
        {
            try
            {
                // Set before serializing, so the product JSON already contains the same weight
                // info that is also sent separately.
                product.weight_info = weightInfo;
                var callback = new DigitalScaleTruckCallback
                {
                    product = JsonConvert.SerializeObject(product),
                    weight = weightInfo.weight_net.ToString(),
                    weightInfo = JsonConvert.SerializeObject(weightInfo),
                };
                ExcuteScriptDigitalScaleTruck(callback);
            }
            catch (Exception ex)
            {
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "");
            }
        }

        /// <summary>
        /// Sends an analytics event recording a navigation to the webview view.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("WebviewView", new Dictionary<string, string>() { { "EventAction", "Navigate" } });
        }

        /// <summary>
        /// Always true, so Prism navigates to this existing instance instead of creating a new one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Navigation only logs and tracks analytics. The URL is built by OnLoadDataAsync, which
        /// runs only on the ChangeBranch and OpenMenu messages.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // GetCurrentMethod gives "OnNavigatedTo", so the line reads that name followed by the
            // view-model type name.
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            SendTrackNavigateAnlytics();
        }
    }
}
