/*
 * Drives a modal cash-machine payment dialog. It opens with an amount and order details, reads a
 * vendor configuration from application settings, and then creates either a sale (cash-in) or a
 * dispense (cash-out) on the configured machine's HTTP service. Each vendor has its own family of
 * methods, suffixed _tiger, _generic, _creatus, _tigerstandalone or _cauley, that create the
 * transaction, poll its status about once a second, and cancel it. The polling loops share
 * retryCount, maxRetries, connectionTimeout and the cancellation flags, and the cancel paths set
 * those flags so later polls and the Cancel button stay in step. A finished transaction closes the
 * dialog through RequestClose with OK and parameters such as order_id and cashin; failures,
 * cancels and timeouts raise an alert whose dismissal closes the dialog with Cancel.
 */
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using solbeto.Extensions;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Microsoft.AppCenter.Analytics;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Nanoid = NanoidDotNet;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using Serilog.Exceptions;
using Serilog.Formatting.Json;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Prism dialog view model. Through IDialogAware the dialog service calls OnDialogOpened when
    /// the dialog is shown, asks CanCloseDialog before closing, calls OnDialogClosed afterwards,
    /// and closes the dialog whenever RequestClose is raised.
    /// </summary>
    public class CashMachineViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Name of the dialog host that every alert and confirm dialog of the payment flow is shown
        /// on, so they appear over this cash-machine dialog. PrintVoucher's error alert is the one
        /// exception and uses the root host instead.
        /// </summary>
        private const string WEB_HOOK_LOADING_DIALOG_HOST = "WebHookLoadingDialogHost";

        private readonly IEventAggregator _ea;
        /// <summary>
        /// Raising this with a DialogResult asks the Prism dialog service to close the dialog. OK
        /// results carry the payment parameters (order_id, cashin, and sometimes ref_num or
        /// manual_note), while Cancel results carry none.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Upper bound on status polls. Each create method overwrites the starting 300 with
        /// WebHookConfig.wait_success_status_duration before polling begins. Because polls are
        /// about one second apart, maxRetries works out to roughly the wait in seconds: with a
        /// value of 60, about 60 polls run before the timeout branch is taken.
        /// </summary>
        private int maxRetries = 300;
        /// <summary>
        /// HttpClient timeout in seconds, applied to every client this class builds. ExecuteCommand
        /// replaces the default of 5 with WebHookConfig.timeout, but only when that value is
        /// positive.
        /// </summary>
        private int connectionTimeout = 5;
        /// <summary>
        /// Poll counter shared by all the status loops. It is incremented after each poll, whether
        /// that poll parsed, failed to parse or threw. SendWebHookCreateOrder_tigerstandalone and
        /// SendWebHookCreateOrder_cauley set it back to 0 before they start a transaction.
        /// </summary>
        private int retryCount;

        public enum Mode
        {
            Sale,           // CreatusCashBox : Cash-In
            Dispense        // CreatusCashBox : Cash-Out
        }
        /// <summary>
        /// Chosen in OnDialogOpened from the "Mode" dialog parameter. ExecuteCommand branches on it
        /// to decide between the create-order methods and the create-dispense methods.
        /// </summary>
        private Mode RequestMode;

        /// <summary>
        /// Progress text shown in the dialog. The polling loops keep rewriting it with counters,
        /// such as the translated "Connecting" followed by "3/60 secs.", or with an already-paid
        /// amount.
        /// </summary>
        private string _statusMessage = "Connecting".Translate();
        public string StatusMessage
        {
            get { return _statusMessage; }
            set { SetProperty(ref _statusMessage, value); }
        }

        /// <summary>
        /// Bound to the Cancel button. Create methods turn it off while their request is in flight,
        /// and the polling loops set it back to !isCancellationIssued, so once any cancel has been
        /// sent the button stays disabled. OnCancel itself checks this value only for the
        /// tigercashbox vendor.
        /// </summary>
        private bool _enableCancelButton = true;
        public bool EnableCancelButton
        {
            get { return _enableCancelButton; }
            set { SetProperty(ref _enableCancelButton, value); }
        }

        private readonly IShopsRepository _repository;

        /// <summary>
        /// _log receives plain-text request and response traces. _logError receives JSON entries
        /// with full exception details. Both are separate from the global Serilog Log, which many
        /// methods also write to.
        /// </summary>
        private Serilog.Core.Logger _log;
        private Serilog.Core.Logger _logError;

        /// <summary>
        /// Set by every cancel path before its request goes out. The polling loops read it to keep
        /// the Cancel button disabled, so the user cannot trigger a second cancel request for the
        /// same transaction.
        /// </summary>
        private bool isCancellationIssued = false;
        /// <summary>
        /// Set only when a _tigerstandalone or _cauley poll reports success. From then on OnCancel
        /// ignores clicks, so a payment that has already completed is not cancelled on the machine.
        /// </summary>
        private bool isPaymentFinished = false;
        /// <summary>
        /// Set by AbortWithError_tigerstandalone and AbortWithError_cauley to whether their
        /// automatic cancel succeeded. When it is true, OnCancel returns without sending anything.
        /// </summary>
        private bool isCancelConfirmed = false;
        /// <summary>
        /// Set by OnDialogClosed. ShowAlert checks it so that no alert is raised for a dialog that
        /// has already gone away.
        /// </summary>
        public bool IsClosed { get; private set; }
        /// <summary>
        /// True while the machine is being waited on. It is cleared on success, failure and cancel,
        /// and by any ShowAlert call that is asked to close the dialog.
        /// </summary>
        private bool _isWaiting = true;
        public bool IsWaiting
        {
            get { return _isWaiting; }
            set { SetProperty(ref _isWaiting, value); }
        }
        /// <summary>
        /// Display name of the vendor, filled in by UpdateVendorInfo from vendor_id.
        /// </summary>
        private string _vendorName = "";
        public string VendorName
        {
            get { return _vendorName; }
            set { SetProperty(ref _vendorName, value); }
        }
        /// <summary>
        /// Machine model and machine id joined for display, filled in by UpdateVendorInfo.
        /// </summary>
        private string _vendorDetail = "";
        public string VendorDetail
        {
            get { return _vendorDetail; }
            set { SetProperty(ref _vendorDetail, value); }
        }
        /// <summary>
        /// Initial caption. ExecuteCommand replaces it with the vendor name followed by
        /// machine_model, or by "Standard Model" when no model is configured.
        /// </summary>
        private string _title = "Connecting".Translate() + " Cashbox";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        /// <summary>
        /// Starts as the NetTotal dialog parameter and is then overwritten by the amount the
        /// service echoes back on create. The manual-success path reports this value as cashin, and
        /// SendDebugTelegram includes it as the total.
        /// </summary>
        public double TotalAmount
        {
            get { return _totalAmount; }
            set { SetProperty(ref _totalAmount, value); }
        }

        /// <summary>
        /// String form of the service's transaction id. It stays empty until a create succeeds.
        /// Cancel URLs are built from it, and the _tigerstandalone and _cauley cancels treat a
        /// value that does not parse as a long as meaning nothing has been created yet.
        /// </summary>
        public string ResultId
        {
            get { return _resultId; }
            set { SetProperty(ref _resultId, value); }
        }

        /// <summary>
        /// Client-side request id generated by the _generic, _creatus and _cauley creates. The
        /// _generic and _creatus cancels send it again as reqID so the service can match the
        /// request.
        /// </summary>
        public string ClientReqID
        {
            get { return _clientReqID; }
            set { SetProperty(ref _clientReqID, value); }
        }

        public OnlinePayment SelectedOnlinePayment
        {
            get { return _selectedOnlinePayment; }
            set { SetProperty(ref _selectedOnlinePayment, value); }
        }
        /// <summary>
        /// Used as the prefix of the _tiger dispense reference, and printed as the reference number
        /// on the voucher of a successful _creatus dispense.
        /// </summary>
        public string BuyCode { get; set; }
        /// <summary>
        /// Sent to the services as the order title or comment; the _tigerstandalone and _cauley
        /// creates send an empty string when it is null.
        /// </summary>
        public string OrderTitle { get; set; }

        /// <summary>
        /// Deserialized in OnDialogOpened and null before that. OnCancel, ExecuteCommand and
        /// UpdateVendorInfo check it for null. The request methods read it directly and rely on
        /// being started only after it is set.
        /// </summary>
        public CashMachineConfiguration WebHookConfig { get; set; }

        public string _resultId = "";
        public string _clientReqID = "";
        public double _totalAmount;
        private OnlinePayment _selectedOnlinePayment;

        private DelegateCommand _cancelCommand;
        /// <summary>
        /// The command is created lazily the first time the binding reads this property, and it
        /// calls OnCancel when executed.
        /// </summary>
        public DelegateCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        /// <summary>
        /// Taken from the "dbname" dialog parameter. It becomes part of reference ids ("-" is used
        /// when it is null), and the _tiger dispense uses its last four characters.
        /// </summary>
        private string dbName;

        /// <summary>
        /// Keeps the injected services and builds two private Serilog loggers in a Logs folder
        /// under the local application data directory.
        /// </summary>
        public CashMachineViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;

            string LogFile_Dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\OBLAREX\Logs";
            // Text log with millisecond timestamps. shared: true allows several logger instances,
            // including ones from other instances of this dialog, to write to the same file. The
            // file rolls daily and the last 7 files are kept.
            _log = new LoggerConfiguration()
                   .WriteTo.File(Path.Combine(LogFile_Dir, @"cash_machine.txt"), shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Message:lj}{NewLine}{Exception}")
                   .CreateLogger();
            // JSON error log in the same folder. WithExceptionDetails turns exception properties
            // into structured fields, and this file also rolls daily with 7 files kept.
            _logError = new LoggerConfiguration()
                  .Enrich.WithExceptionDetails(new Serilog.Exceptions.Core.DestructuringOptionsBuilder().WithDefaultDestructurers())
                  .WriteTo.File(new JsonFormatter("\n\n", true), Path.Combine(LogFile_Dir, @"cash_machine_error.txt"), shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
                  .CreateLogger();
        }

        /// <summary>
        /// Handler for the Cancel button. It ignores the click once the payment has finished or a
        /// cancel has been confirmed, and does nothing until a configuration has been loaded.
        /// Otherwise it routes to the cancel method of the configured vendor.
        /// </summary>
        public void OnCancel()
        {
            // Skip once the payment has finished.
            if (isPaymentFinished)
            {
                _log.Information("[OnCancel] Skipped - payment already finished. ResultId: {ResultId}", ResultId);
                return;
            }

            // Skip once a cancel has been confirmed.
            if (isCancelConfirmed)
            {
                _log.Information("[OnCancel] Skipped - cancel already confirmed. ResultId: {ResultId}", ResultId);
                return;
            }

            // With no configuration loaded, no transaction can exist, so there is nothing to
            // cancel.
            if (WebHookConfig == null)
                return;


            string vendor_id = WebHookConfig.vendor_id;

            // Matches vendor_id exactly; any unknown vendor is silently ignored. Only the
            // tigercashbox branch also requires EnableCancelButton, because the command itself
            // never consults that flag.
            if (vendor_id == "tigercashbox")
            {
                if (EnableCancelButton == true)
                {
                    SendWebHookCancelOrder_tiger();
                }
            }
            else if (vendor_id == "creatuscashbox")
            {
                SendWebHookCancelOrder_creatus();
            }
            else if (vendor_id == "genericcashbox")
            {
                SendWebHookCancelOrder_generic();
            }
            else if (vendor_id == "tigerstandalone")
            {
                SendWebHookCancelOrder_tigerstandalone();
            }
            else if (vendor_id == "cauley")
            {
                SendWebHookCancelOrder_cauley();
            }
        }

        /// <summary>
        /// Entry point when the dialog is shown. It resets the per-dialog flags, copies the
        /// optional parameters, loads the webhook configuration from settings and starts the vendor
        /// flow. Because the method is async void, exceptions thrown inside it are handled by its
        /// own catch, which shows them in an alert that closes the dialog.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Serilog.Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            // Resets the flags so a reused view model starts clean. retryCount is not reset here;
            // only the _tigerstandalone and _cauley creates reset it.
            isCancellationIssued = false;
            isPaymentFinished = false;
            isCancelConfirmed = false;
            IsWaiting = true;
            try
            {
                // Every parameter is optional. A missing key leaves the earlier value untouched.
                if (parameters.ContainsKey("SelectedOnlinePayment"))
                {
                    SelectedOnlinePayment = parameters.GetValue<OnlinePayment>("SelectedOnlinePayment");                    
                }

                if (parameters.ContainsKey("NetTotal"))
                {
                    TotalAmount = parameters.GetValue<double>("NetTotal");
                }

                if (parameters.ContainsKey("dbname"))
                {
                    dbName = parameters.GetValue<string>("dbname");
                }

                if (parameters.ContainsKey("OrderTitle"))
                {
                    OrderTitle = parameters.GetValue<string>("OrderTitle");
                }

                if (parameters.ContainsKey("BuyCode"))
                {
                    BuyCode = parameters.GetValue<string>("BuyCode");
                }

                if (parameters.ContainsKey("Mode"))
                {
                    string mode = parameters.GetValue<string>("Mode");
                    // The comparison is exact and case-sensitive against Mode.Dispense.ToString(),
                    // which is "Dispense". So "Dispense" selects a dispense, while "dispense",
                    // "Sale" or any other text selects a sale.
                    RequestMode = mode == Mode.Dispense.ToString() ? Mode.Dispense : Mode.Sale;
                }
                else
                {
                    RequestMode = Mode.Sale;
                }

                var WebHookJSON = Utility.Instance.SolveNorettings.WebHookJSONConfig;
                // An unconfigured webhook ends the flow with an alert; dismissing it closes the
                // dialog.
                if (WebHookJSON == null)
                {
                    await ShowAlert("Error", "Webhook has not been configured yet!", true);
                    return;
                }

                // Malformed JSON throws and lands in the catch below. The literal JSON "null"
                // produces a null configuration, which ExecuteCommand then reports as not
                // configured.
                WebHookConfig = JsonConvert.DeserializeObject<CashMachineConfiguration>(WebHookJSON);

                // Fills in the vendor header before ExecuteCommand starts, so the dialog shows
                // which machine it is contacting while it connects.
                UpdateVendorInfo();

                // ExecuteCommand is async void and is not awaited. It runs until its first await,
                // then OnDialogOpened continues to the analytics call, and exceptions raised
                // inside it never reach this catch.
                ExecuteCommand();

                SendTrackNavigateAnlytics();
            }
            catch (Exception e)
            {
                await Task.Delay(300);
                await ShowAlert("Error", e.Message, true);
            }
        }

        /// <summary>
        /// Checks the package entitlement and the configuration, applies the configured timeout,
        /// sets the title, and calls the create method that matches RequestMode and vendor_id.
        /// Unsupported combinations end in an alert that closes the dialog.
        /// </summary>
        private async void ExecuteCommand()
        {
            // When the package allows neither cash machines nor EDC, the upgrade dialog is shown.
            // Its callback closes this dialog with Cancel whatever the user chooses, and a
            // positive answer also opens the store page.
            bool isAllowMachine = VerifyUserPackageAsync();
            if (!isAllowMachine)
            {
                await Task.Delay(300);
                // The ?? "" guards against a missing translation being passed as null.
                await Utility.Instance.ShowLimitPackageDialogAsync("DialogPleaseUpdatePackageEDC".Translate() ?? "", "UpgradePackage".Translate() ?? "", WEB_HOOK_LOADING_DIALOG_HOST, (result) =>
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                    if (result)
                    {
                        Utility.OpenUrl("https://store.example/core/package");
                    }
                });
                return;
            }

            if (WebHookConfig == null)
            {
                await ShowAlert("Error", "Webhook has not been configured yet!", true);
                return;
            }

            // A zero or negative timeout keeps the earlier value, which is 5 seconds unless it was
            // already changed.
            if (WebHookConfig.timeout > 0)
            {
                connectionTimeout = WebHookConfig.timeout;
            }

            // Sale is supported for all five vendors. Dispense is supported only for tigercashbox
            // and creatuscashbox; every other vendor gets an explanatory alert that closes the
            // dialog.
            if (RequestMode == Mode.Sale)
            {
                if (WebHookConfig.vendor_id == "tigercashbox")
                {
                    // The title combines a vendor label with machine_model, or with "Standard
                    // Model" when no model is configured.
                    Title = "Connecting TigerCashbox - " + (WebHookConfig.machine_model ?? "Standard Model");
                    SendWebHookCreateOrder_tiger();
                }
                else if (WebHookConfig.vendor_id == "creatuscashbox")
                {
                    Title = "Connecting CreatusCashbox - " + (WebHookConfig.machine_model ?? "Standard Model");
                    SendWebHookCreateOrder_creatus();
                }
                else if (WebHookConfig.vendor_id == "genericcashbox")
                {
                    Title = "Connecting GenericCashbox - " + (WebHookConfig.machine_model ?? "Standard Model");
                    SendWebHookCreateOrder_generic();
                }
                else if (WebHookConfig.vendor_id == "tigerstandalone")
                {
                    Title = "Connecting Tiger StandAlone - " + (WebHookConfig.machine_model ?? "Standard Model");
                    SendWebHookCreateOrder_tigerstandalone();
                }
                else if (WebHookConfig.vendor_id == "cauley")
                {
                    Title = "Connecting Cauley - " + (WebHookConfig.machine_model ?? "Standard Model");
                    SendWebHookCreateOrder_cauley();
                }
                else
                {
                    await ShowAlert("Error", "Unknown Vendor", true);
                }
            }
            else if (RequestMode == Mode.Dispense)
            {
                if (WebHookConfig.vendor_id == "tigercashbox")
                {
                    Title = "Connecting TigerCashbox - " + (WebHookConfig.machine_model ?? "Standard Model");
                    SendWebHookCreateDispense_tiger();
                }
                else if (WebHookConfig.vendor_id == "creatuscashbox")
                {
                    Title = "Connecting CreatusCashbox - " + (WebHookConfig.machine_model ?? "Standard Model");
                    SendWebHookCreateDispense_creatus();
                }
                else if (WebHookConfig.vendor_id == "genericcashbox")
                {
                    await ShowAlert("Error", "Dispense mode is not supported for GenericCash", true);
                }
                else if (WebHookConfig.vendor_id == "tigerstandalone")
                {
                    await ShowAlert("Error", "Dispense mode is not supported for Tiger StandAlone", true);
                }
                else if (WebHookConfig.vendor_id == "cauley")
                {
                    await ShowAlert("Error", "Dispense mode is not supported for Cauley yet", true);
                }
                else
                {
                    await ShowAlert("Error", "Unknown Vendor", true);
                }
            }            
        }

        /// <summary>
        /// Returns false only when both cash_machine_enable and edc_enable are false, so either
        /// flag on its own is enough to allow the machine. The data comes from the package balance
        /// held by Utility.Instance.
        /// </summary>
        private bool VerifyUserPackageAsync()
        {
            UserPackageBalancesData packageData = Utility.Instance.PackageBalance;
            if (packageData.package_info.cash_machine_enable == false && packageData.package_info.edc_enable == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Obtains a bearer token for the _tiger dispense. It posts a multipart form with username,
        /// password and mobile, sending empty strings for values that are not configured. It
        /// returns success.token from the response, or null on a non-2xx status, a response without
        /// a token, or any exception.
        /// </summary>
        public async Task<string> LoginTigerPay()
        {
            _log.Information("[LoginTigerPay] Starting login for username: {Username}, mobile: {Mobile}",
                WebHookConfig.tiger_pay_username ?? "(empty)", WebHookConfig.tiger_pay_mobile ?? "(empty)");
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // The same connectionTimeout applies here, so a slow login fails like any
                    // other request.
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    MultipartFormDataContent form = new MultipartFormDataContent();
                    form.Add(new StringContent(WebHookConfig.tiger_pay_username ?? ""), "username");
                    form.Add(new StringContent(WebHookConfig.tiger_pay_password ?? ""), "password");
                    form.Add(new StringContent(WebHookConfig.tiger_pay_mobile ?? ""), "mobile");

                    _log.Information("[LoginTigerPay] Sending request to: {Url}", "https://api.tigercashbox.com/api/tigerpay/login");

                    using (HttpResponseMessage response = await client.PostAsync("https://api.tigercashbox.com/api/tigerpay/login", form))
                    using (HttpContent HttpContent = response.Content)
                    {
                        string result = await HttpContent.ReadAsStringAsync();
                        _log.Information("[LoginTigerPay] Response received - StatusCode: {StatusCode}", response.StatusCode);
                        Log.Information("TigerPay Login Response: " + response.StatusCode);

                        if (response.IsSuccessStatusCode)
                        {
                            // Parsed as dynamic. The ?. chain makes a missing success object or
                            // missing token give null instead of throwing.
                            dynamic jsonResponse = JsonConvert.DeserializeObject(result);
                            if (jsonResponse?.success?.token != null)
                            {
                                string token = jsonResponse.success.token;
                                _log.Information("[LoginTigerPay] Login successful, token received");
                                Log.Information("TigerPay Login successful, token received");
                                return token;
                            }
                            else
                            {
                                _log.Warning("[LoginTigerPay] Login failed: Invalid response structure");
                                Log.Error("TigerPay Login failed: Invalid response structure");
                                return null;
                            }
                        }
                        else
                        {
                            _log.Warning("[LoginTigerPay] Login failed with status: {StatusCode}", response.StatusCode);
                            Log.Error($"TigerPay Login failed with status: {response.StatusCode}");
                            return null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[LoginTigerPay] Error during login");
                Log.Error(e, "TigerPay Login error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates a cash-out voucher. It logs in for a token, posts the voucher request, and on
        /// success prints the voucher and shows its details. Two seconds later it closes the dialog
        /// with OK and a ref_num parameter. A failed response raises an alert that closes the
        /// dialog; any exception shows a connection-timeout alert.
        /// </summary>
        public async void SendWebHookCreateDispense_tiger()
        {
            _log.Information("[SendWebHookCreateDispense_tiger] Starting dispense creation - Amount: {Amount}", TotalAmount);
            try
            {
                EnableCancelButton = false;

                var header = InitialHttpHeader();

                // Four random characters from the given alphabet, upper-cased so that letters come
                // out in capitals.
                string random4Digits = Nanoid.Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 4).ToUpper();
                // Takes the last four characters of dbName. A null dbName, or one shorter than
                // four characters, throws here; the catch below then shows it as a
                // connection-timeout alert.
                string last4DBCode = dbName.Substring(dbName.Length - 4, 4);

                maxRetries = WebHookConfig.wait_success_status_duration;
                var createDispensePath = WebHookConfig.post_dispense_path;
                var getStatusPath = WebHookConfig.get_dispense_status_path;
                var getStatusInterval = WebHookConfig.get_status_interval;
                var waitSuccessStatus = WebHookConfig.wait_success_status_duration;

                // The token may be null. The request below is still sent, just with an empty
                // bearer value.
                string token = await LoginTigerPay();
                _log.Information("[SendWebHookCreateDispense_tiger] Token obtained: {HasToken}", token != null);

                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);

                    // Example: BuyCode "B12", random part "X7QK" and dbName "shop_0042" give
                    // "B12PX7QK0042TG".
                    string refCode = BuyCode + "P" + random4Digits + last4DBCode + "TG";

                    // The voucher is valid from the current date and time until the same time on
                    // the next day. The quantity is fixed at 1, and reverse and allow_expire are
                    // both sent as 0.
                    var request = new
                    {
                        amount = TotalAmount,
                        quantity = 1,
                        start_date = GenerateStartDate(),
                        expire_date = GenerateExpireDate(),
                        start_time = GenerateStartTime(),
                        expire_time = GenerateExpireTime(),
                        title = OrderTitle,
                        ref_num = refCode,
                        ref_num2 = "oblarex",
                        reverse = 0,
                        allow_expire = 0
                    };
                    // This URL starts from a fixed API base plus post_dispense_path;
                    // WebHookConfig.host is not used for dispenses.
                    var url = "https://api.tigercashbox.com/" + createDispensePath;

                    _log.Information("[SendWebHookCreateDispense_tiger] Sending request - URL: {Url}, RefNum: {RefNum}, Amount: {Amount}", url, refCode, TotalAmount);

                    using (var response = await client.PostAsJsonAsync(url, request))
                    using (HttpContent HttpContent = response.Content)
                    {
                        string result = await HttpContent.ReadAsStringAsync();
                        _log.Information("[SendWebHookCreateDispense_tiger] Response received - StatusCode: {StatusCode}, Body: {Body}", response.StatusCode, result);

                        DialogParameters parameters = new DialogParameters();
                        // Success requires the success flag and at least one entry in result. The
                        // first entry is the voucher code that is printed and returned.
                        var rs = await HttpContent.ReadAsAsync<DispenseCreateResponse_tiger>();
                        if (rs != null && rs.success && rs.result.Count > 0)
                        {
                            var resultRefNum = rs.ref_num;
                            var resultQrCode = rs.result[0];
                            _log.Information("[SendWebHookCreateDispense_tiger] Dispense created successfully - QRCode: {QRCode}, RefNum: {RefNum}, Amount: {Amount}", resultQrCode, resultRefNum, rs.amount);
                            StatusMessage = "QRCode: " + resultQrCode + " " + "Success".Translate();
                            IsWaiting = false;

                            // Formats the amount the service confirmed, with the currency symbol,
                            // for both the printout and the alert text.
                            var amountDisplay = Utility.Instance.DisplayCurrencyType((double)rs.amount, DisplayCurrencyType.symbol);
                            // PrintVoucher is async void and is not awaited, so printing runs
                            // alongside the alert below.
                            PrintVoucher(resultQrCode, resultRefNum, amountDisplay, rs.start_at, rs.expire_at);

                            // ref_num carries the voucher code from result[0], not rs.ref_num.
                            parameters.Add("ref_num", resultQrCode);
                            string message = "การเบิกเงิน/สร้าง ใบแทนเงินสด" + "\n\n" + "จำนวน: " + amountDisplay + "\n" + "อายุระหว่าง: " + rs.start_at + " - " + rs.expire_at + "\n" + "หมายเลขอ้างอิง: " + resultQrCode;
                            // The alert is raised with closeDialogWhenCloseAlert false; the dialog
                            // is closed with OK separately below.
                            await ShowAlert(message, "", false);
                        }
                        else
                        {
                            _log.Warning("[SendWebHookCreateDispense_tiger] Dispense creation failed - Success: {Success}, ResultCount: {Count}",
                                rs?.success, rs?.result?.Count ?? 0);
                            StatusMessage = "Failed".Translate();
                            IsWaiting = false;
                            await ShowAlert("ErrorConnectionFailed".Translate(), "", true);
                            return;
                        }

                        // Two-second pause before the dialog closes with OK and the debug
                        // notification is sent.
                        await Task.Delay(TimeSpan.FromSeconds(2));
                        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                        SendDebugTelegram("success_dispense");
                    }

                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[SendWebHookCreateDispense_tiger] Error during dispense creation");
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                await ShowAlert("ErrorConnectionTimeout".Translate(), e.Message.ToString(), true);
            }
        }

        /// <summary>
        /// Creates a cash-in order. It posts the order body with the configured headers, and on
        /// success replaces ResultId and TotalAmount with the values the service returned, then
        /// starts CashBox_GetOrderStatus_tiger. A null result raises a connection-failed alert; an
        /// exception raises a connection-timeout alert.
        /// </summary>
        public async void SendWebHookCreateOrder_tiger()
        {
            _log.Information("[SendWebHookCreateOrder_tiger] Starting order creation - Amount: {Amount}, Host: {Host}", TotalAmount, WebHookConfig.host);
            try
            {
                EnableCancelButton = false;

                var header = InitialHttpHeader();

                // refID is empty and action is "new". ref1 is a fresh 10-character random id and
                // ref2 is dbName, or "-" when it is null. ref4 and total both carry TotalAmount
                // while amount is 0, and expire_date is the current UTC time in round-trip ISO
                // 8601 format.
                var requestBody = new
                {
                    refID = "",
                    title = OrderTitle,
                    currency = 1,
                    action = "new",
                    ref1 = Nanoid.Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 10),
                    ref2 = dbName ?? "-",
                    ref3 = "oblarex",
                    ref4 = TotalAmount,
                    amount = 0,
                    total = TotalAmount,
                    expire_date = DateTime.UtcNow.ToString("o")
                };

                maxRetries = WebHookConfig.wait_success_status_duration;
                var createOrderPath = WebHookConfig.post_order_path;
                var getStatusPath = WebHookConfig.get_status_path;
                var getStatusInterval = WebHookConfig.get_status_interval;
                var waitSuccessStatus = WebHookConfig.wait_success_status_duration;

                // The client uses the handler from Utility.Instance.GetSelfSignClientHandler, and
                // every configured header is added as a default header.
                using (HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }

                    var url = WebHookConfig.host + createOrderPath;

                    _log.Information("[SendWebHookCreateOrder_tiger] Sending request - URL: {Url}, Ref1: {Ref1}, Ref2: {Ref2}, Amount: {Amount}",
                        url, requestBody.ref1, requestBody.ref2, TotalAmount);

                    using (var response = await client.PostAsJsonAsync(url, requestBody))
                    using (HttpContent HttpContent = response.Content)
                    {
                        string result = await HttpContent.ReadAsStringAsync();
                        _log.Information("[SendWebHookCreateOrder_tiger] Response received - StatusCode: {StatusCode}, Body: {Body}", response.StatusCode, result);

                        var rs = await HttpContent.ReadAsAsync<PaymentWebhookCreateResponse_tiger>();
                        // A response with a non-null data object counts as created.
                        // CashBox_GetOrderStatus_tiger is async void, so polling continues after
                        // this method returns.
                        if (rs != null && rs.data != null)
                        {
                            ResultId = rs.data.id.ToString();
                            TotalAmount = rs.data.total;
                            _log.Information("[SendWebHookCreateOrder_tiger] Order created successfully - OrderId: {OrderId}, Total: {Total}", rs.data.id, rs.data.total);
                            CashBox_GetOrderStatus_tiger(rs.data.id);
                        }
                        else
                        {
                            _log.Warning("[SendWebHookCreateOrder_tiger] Order creation failed - result or data is null");
                            await ShowAlert("ErrorConnectionFailed".Translate(), "", true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[SendWebHookCreateOrder_tiger] Error during order creation");
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                await ShowAlert("ErrorConnectionTimeout".Translate(), e.Message.ToString(), true);
            }
        }

        /// <summary>
        /// Polls the order once a second until it reaches a final status or retryCount passes
        /// maxRetries. success closes the dialog with OK, order_id and cashin. failed and cancel
        /// end with an alert that closes the dialog. Running out of polls either cancels the order
        /// or asks the user, depending on allow_timeout_payment.
        /// </summary>
        public async void CashBox_GetOrderStatus_tiger(long id)
        {
            _log.Information("[CashBox_GetOrderStatus_tiger] Starting status polling - OrderId: {OrderId}, MaxRetries: {MaxRetries}", id, maxRetries);
            try
            {
                using (HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }
                    var getStatusPath = WebHookConfig.get_status_path;

                    // The id is appended as a path segment: get_status_path "/orders" and id 42
                    // give host + "/orders/42".
                    var url = $"{WebHookConfig.host}{getStatusPath}/{id}";

                    // With maxRetries 3, polls run at retryCount 0, 1 and 2. After the third poll
                    // retryCount becomes 3, which is not below maxRetries, so the timeout branch
                    // runs and breaks out of the loop.
                    while (retryCount <= maxRetries)
                    {
                        try
                        {
                            using (var response = await client.GetAsync(url))
                            using (HttpContent HttpContent = response.Content)
                            {
                                string result = await HttpContent.ReadAsStringAsync();
                                _log.Information("[CashBox_GetOrderStatus_tiger] Response - Retry: {Retry}/{MaxRetries}, StatusCode: {StatusCode}, Body: {Body}", retryCount, maxRetries, response.StatusCode, result);
                                Log.Information("GetStatus Response: " + result);

                                var rs = await HttpContent.ReadAsAsync<PaymentWebhookGetStatusResponse_tiger>();
                                if (rs != null)
                                {
                                    // The status text is compared with the enum member names, so
                                    // "success", "failed", "cancel" and "processing" have to match
                                    // exactly.
                                    string status = rs.data.status;
                                    if (status == TigerResponseStatus.success.ToString()) // Success
                                    {
                                        StatusMessage = "Success".Translate();
                                        IsWaiting = false;

                                        DialogParameters parameters = new DialogParameters();
                                        parameters.Add("order_id", rs.data.order_id);
                                        // cashin adds up received_amount over every payment
                                        // detail, whatever its payment_type: 100 and 50 give 150.
                                        // With no details, the order total is reported instead.
                                        List<PaymentDetail> paymentDetails = rs.data.orders_payment_details;
                                        if (paymentDetails != null && paymentDetails.Count > 0) // not empty
                                        {
                                            double cashin = 0;
                                            foreach (var payment in paymentDetails)
                                            {
                                                cashin += payment.received_amount;
                                            }
                                            parameters.Add("cashin", cashin);
                                            _log.Information("[CashBox_GetOrderStatus_tiger] Order SUCCESS - OrderId: {OrderId}, CashIn: {CashIn}", rs.data.order_id, cashin);
                                        }
                                        else
                                        {
                                            parameters.Add("cashin", rs.data.total);
                                            _log.Information("[CashBox_GetOrderStatus_tiger] Order SUCCESS - OrderId: {OrderId}, Total: {Total}", rs.data.order_id, rs.data.total);
                                        }
                                        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                                        SendDebugTelegram("success_order");
                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                    else if (status == TigerResponseStatus.failed.ToString()) // Failed
                                    {
                                        _log.Warning("[CashBox_GetOrderStatus_tiger] Order FAILED - OrderId: {OrderId}", id);
                                        StatusMessage = "Failed".Translate();
                                        IsWaiting = false;

                                        // Keeps the Cancel button disabled if a cancel has already
                                        // been sent. The alert closes the dialog when it is
                                        // dismissed.
                                        EnableCancelButton = !isCancellationIssued;
                                        await ShowAlert("Order is failed", "", true);

                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                    else if (status == TigerResponseStatus.cancel.ToString()) // Cancelled
                                    {
                                        _log.Information("[CashBox_GetOrderStatus_tiger] Order CANCELLED - OrderId: {OrderId}", id);
                                        StatusMessage = "Cancelled".Translate();
                                        IsWaiting = false;

                                        await ShowAlert("Order is cancelled successfully", "", true);

                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                    else if (status == TigerResponseStatus.processing.ToString()) // processing
                                    {
                                        // Only details whose payment_type is "cash" count toward
                                        // the progress text. Cash 100 plus another type 20 shows
                                        // 100 as already paid.
                                        double paidAmount = 0;
                                        List<PaymentDetail> paymentDetails = rs.data.orders_payment_details;
                                        if (paymentDetails != null && paymentDetails.Count > 0)
                                        {
                                            foreach (var payment in paymentDetails)
                                            {
                                                if (payment.payment_type == "cash")
                                                {
                                                    paidAmount += payment.received_amount;
                                                }
                                            }
                                        }

                                        if (paidAmount > 0)
                                        {
                                            StatusMessage = $"{"AlreadyPaid".Translate()} {paidAmount}฿";
                                        }
                                        else
                                        {
                                            StatusMessage = "Processing".Translate() + "...";
                                        }

                                        EnableCancelButton = !isCancellationIssued;
                                    }

                                    // Every parsed poll counts as a try, whatever the status,
                                    // including statuses not listed above.
                                    retryCount++;

                                    if (retryCount < maxRetries)
                                    {
                                        // Repeat (loop again)
                                        if (status.Equals("new", StringComparison.OrdinalIgnoreCase))
                                        {
                                            EnableCancelButton = !isCancellationIssued;
                                            StatusMessage = "Connecting".Translate() + " " + $"{retryCount}/{maxRetries} secs.";
                                        }

                                        // One second between polls. This is why maxRetries
                                        // corresponds roughly to seconds.
                                        await Task.Delay(TimeSpan.FromSeconds(1));
                                    }
                                    else
                                    {
                                        // Out of retry attempts: cancel, or let the user choose when timeout payment is allowed.
                                        if (!WebHookConfig.allow_timeout_payment)
                                        {
                                            _log.Information("[CashBox_GetOrderStatus_tiger] User chose to cancel payment - OrderId: {OrderId}", id);
                                            SendWebHookCancelOrder_tiger();
                                            await ShowAlert("OrderCancelledSuccessfully".Translate(), "", true);
                                            break; // Exit the retry loop before reaching maxRetries
                                        }

                                        _log.Warning("[CashBox_GetOrderStatus_tiger] Timeout reached - OrderId: {OrderId}, showing choice dialog", id);

                                        // The choice arrives later through the callback. The loop
                                        // breaks right after the dialog is shown and does not wait
                                        // for the answer.
                                        Utility.Instance.ShowConfirmDialog(
                                            "PaymentTimeout".Translate(),
                                            "PaymentTimeoutChoiceMessage".Translate(),
                                            "MarkAsSuccessful".Translate(),   // OK button
                                            "CancelPayment".Translate(),       // Cancel button
                                            WEB_HOOK_LOADING_DIALOG_HOST,
                                            async (bool callbackResult) =>
                                            {
                                                if (callbackResult) // User chose "Mark as Successful"
                                                {
                                                    // Cancel the order on the vendor side to clear
                                                    // its state, then confirm manually.
                                                    _log.Information("[CashBox_GetOrderStatus_tiger] User chose to mark as successful manually - OrderId: {OrderId}", id);
                                                    SendWebHookCancelOrder_tiger();

                                                    DialogParameters parameters = new DialogParameters();
                                                    // A manual confirmation is reported with order_id
                                                    // "MANUAL-" + ResultId (for example "MANUAL-42"),
                                                    // the full TotalAmount as cashin and a manual_note,
                                                    // so the caller can tell it apart from a confirmed
                                                    // payment.
                                                    parameters.Add("order_id", "MANUAL-" + ResultId);
                                                    parameters.Add("cashin", TotalAmount);
                                                    parameters.Add("manual_note", "Manual mark due to timeout");
                                                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                                                    SendDebugTelegram("manual_success_order_timeout");
                                                }
                                                else // User chose "Cancel" — or the dialog was
                                                     // dismissed, which counts as a cancel
                                                {
                                                    _log.Information("[CashBox_GetOrderStatus_tiger] User chose to cancel payment - OrderId: {OrderId}", id);
                                                    SendWebHookCancelOrder_tiger();
                                                    await ShowAlert("OrderCancelledSuccessfully".Translate(), "", true);
                                                }
                                            }
                                        );
                                        
                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                }
                                else
                                {
                                    // A response that does not deserialize still counts as a try.
                                    // Past maxRetries it raises a connection-failed alert, and the
                                    // loop condition then ends polling.
                                    retryCount++;
                                    if (retryCount > maxRetries)
                                    {
                                        await ShowAlert("ErrorConnectionFailed".Translate(), "", true);
                                    }
                                    else
                                    {
                                        await Task.Delay(TimeSpan.FromSeconds(1));
                                    }
                                }
                            }

                            Log.Warning("Maximum retry limit reached. Stopping attempts.");
                        }
                        catch (Exception e)
                        {
                            // A failed poll, for example a timeout, counts as a try and shows
                            // "failed last time" with the counter. Polling continues after one
                            // second until the limit is passed.
                            _logError.Error(e, "[CashBox_GetOrderStatus_tiger] Error during status check - OrderId: {OrderId}, Retry: {Retry}", id, retryCount);
                            Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                            retryCount++;
                            StatusMessage = "Connecting".Translate() + $" {retryCount}/{maxRetries} secs. - failed last time";
                            if (retryCount > maxRetries)
                            {
                                await ShowAlert("ErrorConnectionFailed".Translate(), "", true);
                            }
                            else
                            {
                                await Task.Delay(TimeSpan.FromSeconds(1));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures outside the per-poll try, such as null headers, end polling with only a
                // log entry.
                _logError.Error(e, "[CashBox_GetOrderStatus_tiger] Error during status polling - OrderId: {OrderId}", id);
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Cancels the current order with a PUT of {action: "cancel"} to host + cancel_order_path +
        /// "/" + ResultId. It only updates StatusMessage; the polling loop is expected to see the
        /// cancel status and close the dialog. Exceptions are logged and not shown.
        /// </summary>
        public async void SendWebHookCancelOrder_tiger()
        {
            _log.Information("[SendWebHookCancelOrder_tiger] Starting order cancellation - ResultId: {ResultId}", ResultId);
            try
            {
                var header = InitialHttpHeader();
                isCancellationIssued = true; // cancelation needs to send once otherwise error
                EnableCancelButton = false;

                var cancelOrderPath = WebHookConfig.cancel_order_path;

                using (HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }

                    var request = new { action = "cancel" };
                    var url = WebHookConfig.host + cancelOrderPath + "/" + ResultId;

                    _log.Information("[SendWebHookCancelOrder_tiger] Sending cancel request - URL: {Url}", url);

                    using (var response = await client.PutAsJsonAsync(url, request))
                    using (HttpContent HttpContent = response.Content)
                    {
                        string result = await HttpContent.ReadAsStringAsync();
                        _log.Information("[SendWebHookCancelOrder_tiger] Response received - StatusCode: {StatusCode}, Body: {Body}", response.StatusCode, result);

                        // A non-2xx status and an unparseable body both produce the same "unknow
                        // error" message.
                        if (response.IsSuccessStatusCode)
                        {
                            var rs = await HttpContent.ReadAsAsync<PaymentWebhookCreateResponse_tiger>();
                            if (rs != null)
                            {
                                _log.Information("[SendWebHookCancelOrder_tiger] Cancel successful - Status: {Status}", rs.data.status);
                                Log.Information("Cancel Status: " + rs.data.status);
                                StatusMessage = "Cancel order started";
                            }
                            else
                            {
                                _log.Warning("[SendWebHookCancelOrder_tiger] Cancel failed - result is null");
                                StatusMessage = "Cancel order failed - unknow error";
                            }
                        }
                        else
                        {
                            _log.Warning("[SendWebHookCancelOrder_tiger] Cancel failed - StatusCode: {StatusCode}", response.StatusCode);
                            StatusMessage = "Cancel order failed - unknow error";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[SendWebHookCancelOrder_tiger] Error during order cancellation - ResultId: {ResultId}", ResultId);
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            }
        }

        // Generic CashBox
        public async void SendWebHookCreateOrder_generic()
        {
            // Creates a generic cash-in order. On success it stores the returned id and amount and
            // starts CashBox_GetOrderStatus_generic. When success is false and an error text is
            // present, that text is shown in an alert that closes the dialog; when success is
            // false and error is null, nothing further happens here. An unparseable response shows
            // "Connection errors".
            try
            {
                var header = InitialHttpHeader();

                EnableCancelButton = false;

                maxRetries = WebHookConfig.wait_success_status_duration;
                var createOrderPath = WebHookConfig.post_order_path;
                var getStatusPath = WebHookConfig.get_status_path;
                var getStatusInterval = WebHookConfig.get_status_interval;
                var waitSuccessStatus = WebHookConfig.wait_success_status_duration;

                using (HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }

                    // Example: random part "a1B2c3D4e5" and dbName "shop1" give
                    // "a1B2c3D4e5-shop1". The value is kept in ClientReqID so the cancel can send
                    // it again.
                    ClientReqID = Nanoid.Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 10) + "-" + (dbName ?? "-");
                    // posId is a fixed literal; machineID comes from the configuration.
                    var request = new { reqID = ClientReqID, posId = "oblarex-01", amount = TotalAmount, machineID = WebHookConfig.machine_id };
                    var url = WebHookConfig.host + createOrderPath;

                    using (var response = await client.PostAsJsonAsync(url, request))
                    using (HttpContent HttpContent = response.Content)
                    {
                        // Despite its name, errorRs holds the whole response: the success flag,
                        // the data and the error text.
                        var errorRs = await HttpContent.ReadAsAsync<PaymentWebhookCreateResponse_generic>();

                        if (errorRs != null)
                        {
                            if (errorRs.success)
                            {
                                ResultId = errorRs.data.id.ToString();
                                TotalAmount = errorRs.data.amount;
                                Log.Information($"PaymentWebhookResponse: {errorRs.data.id}");
                                Log.Information("PaymentWebhookResponse: " + errorRs.data.reqID);
                                CashBox_GetOrderStatus_generic(errorRs.data.id);
                            }
                            else
                            {
                                if (errorRs.error != null)
                                {
                                    await ShowAlert(errorRs.error, "", true);
                                }
                            }
                        }
                        else
                        {
                            await ShowAlert("Connection errors", "", true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                await ShowAlert("ErrorConnectionTimeout".Translate(), e.Message.ToString(), true);
            }
        }

        /// <summary>
        /// Polls a generic order once a second with host + get_status_path + "?id=" + id. succeeded
        /// closes the dialog with OK, cashin and the reqID as order_id. failed and cancelled end
        /// with an alert. A response with success false stops polling at once.
        /// </summary>
        public async void CashBox_GetOrderStatus_generic(long id)
        {
            try
            {
                using (HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }

                    var getStatusPath = WebHookConfig.get_status_path;

                    var url = $"{WebHookConfig.host}{getStatusPath}?id={id}";

                    while (retryCount <= maxRetries)
                    {
                        try
                        {
                            using (var response = await client.GetAsync(url))
                            using (HttpContent HttpContent = response.Content)
                            {
                                string result = await HttpContent.ReadAsStringAsync();

                                Log.Information("GetStatus Response: " + result);

                                var errorRs = await HttpContent.ReadAsAsync<PaymentWebhookGetStatusResponse_generic>();

                                if (errorRs != null)
                                {
                                    // An explicit failure from the service ends polling
                                    // immediately with its error text, in an alert that closes the
                                    // dialog.
                                    if (errorRs.success == false)
                                    {
                                        await ShowAlert(errorRs.error, "", true);
                                        return;
                                    }

                                    string status = errorRs.data.status;
                                    // cashin is read on every poll so that the processing text can
                                    // show money already inserted.
                                    double cashin = errorRs.data.cashin;

                                    if (status == GenericResponseStatus.succeeded.ToString()) // Success
                                    {
                                        StatusMessage = "Success".Translate();
                                        IsWaiting = false;

                                        DialogParameters parameters = new DialogParameters();
                                        parameters.Add("cashin", errorRs.data.cashin);
                                        parameters.Add("order_id", errorRs.data.reqID);

                                        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                                        SendDebugTelegram($"success_order {errorRs.data.cashin}");
                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                    else if (status == GenericResponseStatus.failed.ToString()) // Failed
                                    {
                                        StatusMessage = "Failed".Translate();
                                        IsWaiting = false;

                                        EnableCancelButton = !isCancellationIssued;
                                        await ShowAlert("Order is failed", "", true);

                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                    else if (status == GenericResponseStatus.cancelled.ToString()) // Cancelled
                                    {
                                        StatusMessage = "Cancelled".Translate();
                                        IsWaiting = false;
                                        
                                        await ShowAlert("Order is cancelled successfully", "", true);

                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                    else if (status == GenericResponseStatus.processing.ToString()) // processing 
                                    {
                                        StatusMessage = "Processing".Translate() + "...";
                                        EnableCancelButton = !isCancellationIssued;
                                    }

                                    retryCount++;

                                    // Example: cashin 40 at retryCount 5 with maxRetries 60 shows
                                    // the translated already-paid label with "40฿", then "5/60
                                    // secs." on the next line.
                                    if (retryCount < maxRetries)
                                    {
                                        // Repeat (loop again)
                                        if (status == GenericResponseStatus.processing.ToString())
                                        {
                                            if (cashin > 0)
                                            {
                                                StatusMessage = $"{"AlreadyPaid".Translate()} {cashin}฿\n{retryCount}/{maxRetries} secs.";
                                            }
                                            else
                                            {
                                                StatusMessage = "Connecting".Translate() + " " + $"{retryCount}/{maxRetries} secs.";
                                            }
                                        }
                                       

                                        await Task.Delay(TimeSpan.FromSeconds(1));
                                    }
                                    else
                                    {
                                        // Out of retry attempts: cancel, or let the user choose when timeout payment is allowed.
                                        if (!WebHookConfig.allow_timeout_payment)
                                        {
                                            // The cancel is not awaited; the alert is raised right
                                            // away.
                                            SendWebHookCancelOrder_generic();
                                            await ShowAlert("OrderCancelledSuccessfully".Translate(), "", true);
                                            break; // Exit the retry loop before reaching maxRetries
                                        }

                                        Utility.Instance.ShowConfirmDialog(
                                            "PaymentTimeout".Translate(),
                                            "PaymentTimeoutChoiceMessage".Translate(),
                                            "MarkAsSuccessful".Translate(),   // OK button
                                            "CancelPayment".Translate(),       // Cancel button
                                            WEB_HOOK_LOADING_DIALOG_HOST,
                                            async (bool callbackResult) =>
                                            {
                                                if (callbackResult) // User chose "Mark as Successful"
                                                {
                                                    // Cancel the order on the vendor side to clear
                                                    // its state, then confirm manually.
                                                    SendWebHookCancelOrder_generic();

                                                    DialogParameters parameters = new DialogParameters();
                                                    // Same manual result as the other vendors: "MANUAL-"
                                                    // plus ResultId, the full TotalAmount as cashin, and
                                                    // a manual_note.
                                                    parameters.Add("order_id", "MANUAL-" + ResultId);
                                                    parameters.Add("cashin", TotalAmount);
                                                    parameters.Add("manual_note", "Manual mark due to timeout");
                                                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                                                    SendDebugTelegram("manual_success_order_timeout");
                                                }
                                                else // User chose "Cancel" — or the dialog was
                                                     // dismissed, which counts as a cancel
                                                {
                                                    SendWebHookCancelOrder_generic();
                                                    await ShowAlert("OrderCancelledSuccessfully".Translate(), "", true);
                                                }
                                            }
                                        );

                                        break; // Exit the retry loop before reaching maxRetries
                                    }

                                }
                                else
                                {
                                    // An unreadable response is counted as a try; past the limit
                                    // it raises a connection-failed alert.
                                    retryCount++;
                                    if (retryCount > maxRetries)
                                    {
                                        await ShowAlert("ErrorConnectionFailed".Translate(), "", true);
                                    }
                                    else
                                    {
                                        await Task.Delay(TimeSpan.FromSeconds(1));
                                    }
                                }
                            }

                            Log.Warning("Maximum retry limit reached. Stopping attempts.");
                        }
                        catch (Exception e)
                        {
                            // Exceptions during a poll count as a try, and polling continues until
                            // the limit is passed.
                            Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                            retryCount++;
                            StatusMessage = "Connecting".Translate() + $" {retryCount}/{maxRetries} secs. - failed last time";
                            if (retryCount > maxRetries)
                            {
                                await ShowAlert("ErrorConnectionFailed".Translate(), "", true);
                            }
                            else
                            {
                                await Task.Delay(TimeSpan.FromSeconds(1));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Reads the machine balances from host + get_balances_path. An explicit failure shows the
        /// error, or "Error", in an alert that leaves the dialog open; other errors are only
        /// logged.
        /// </summary>
        public async void CashBox_GetBalance_generic()
        {
            try
            {
                using (HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }

                    var getBalancesPath = WebHookConfig.get_balances_path;

                    var url = WebHookConfig.host + getBalancesPath;

                    using (var response = await client.GetAsync(url))
                    using (HttpContent HttpContent = response.Content)
                    {
                        var rs = await HttpContent.ReadAsAsync<PaymentWebhookGetBalanceResponse_generic>();

                        if (rs != null)
                        {
                            if (rs.success == false)
                            {
                                await ShowAlert(rs.error ?? "Error", "", false);
                                return;
                            }

                            List<PaymentWebhookGetBalanceData_generic> balanceDetail = rs.data;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Cancels a generic order with a PATCH to host + cancel_order_path + "/" + ResultId. The
        /// outcome is written only to StatusMessage; exceptions are logged.
        /// </summary>
        public async void SendWebHookCancelOrder_generic()
        {
            try
            {
                var header = InitialHttpHeader();

                var cancelOrderPath = WebHookConfig.cancel_order_path;
                // Set before the request, so the polling loop keeps the Cancel button off even if
                // this request fails.
                isCancellationIssued = true; // cancelation needs to send once otherwise error
                EnableCancelButton = false;

                using (HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }

                    // Sends reqID again so the service can match the cancel to the request; cancel
                    // and refund are both true.
                    var request = new { reqID = ClientReqID, posId = "oblarex-01", machineID = WebHookConfig.machine_id, cancel = true, refund = true };
                    var url = WebHookConfig.host + cancelOrderPath + "/" + ResultId;

                    // The PATCH is built by hand as an HttpRequestMessage, with the body
                    // serialized by Json.NET as UTF-8 JSON.
                    var httpRequestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), url)
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")
                    };
                    using (var response = await client.SendAsync(httpRequestMessage))
                    using (HttpContent HttpContent = response.Content)
                    {
                        var rs = await HttpContent.ReadAsAsync<PaymentWebhookCancelResponse_generic>();

                        if (rs != null)
                        {
                            if (rs.success)
                            {
                                StatusMessage = rs.message;
                            }
                            else
                            {
                                if (rs.error != null)
                                {
                                    StatusMessage = "Cancel order failed - " + rs.error;
                                }
                                else
                                {
                                    StatusMessage = "Cancel order failed - unknow error";
                                }
                            }
                        }
                        else
                        {
                            StatusMessage = "Cancel order failed - invalid response";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            }
        }

        // CreatusCashBox
        public async void SendWebHookCreateOrder_creatus()
        {
            // Creates a cash-in order with a new ClientReqID. It parses the response from the
            // logged body text, and on success stores the returned id and amount and starts
            // CashBox_GetOrderStatus_creatus. Timeouts, connection errors and other exceptions
            // each get their own alert, and all of them close the dialog.
            _log.Information($"[CreateOrder] Starting - Amount: {TotalAmount}, Host: {WebHookConfig?.host}");

            try
            {
                var header = InitialHttpHeader();

                EnableCancelButton = false;

                // Same format as the generic id: 10 random characters, "-", then dbName or "-".
                ClientReqID = Nanoid.Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 10) + "-" + (dbName ?? "-");

                maxRetries = WebHookConfig.wait_success_status_duration;
                var createOrderPath = WebHookConfig.post_order_path;
                var getStatusPath = WebHookConfig.get_status_path;
                var getStatusInterval = WebHookConfig.get_status_interval;
                var waitSuccessStatus = WebHookConfig.wait_success_status_duration;

                using (var client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }
                    var request = new { reqID = ClientReqID, posId = "oblarex-01", amount = TotalAmount, machineID = WebHookConfig.machine_id };
                    var url = WebHookConfig.host + createOrderPath;

                    _log.Information($"[CreateOrder] Sending request - URL: {url}, ReqID: {ClientReqID}, Amount: {TotalAmount}, MachineId: {WebHookConfig.machine_id}");

                    using (var response = await client.PostAsJsonAsync(url, request))
                    using (HttpContent content = response.Content)
                    {
                        var responseBody = await content.ReadAsStringAsync();
                        _log.Information($"[CreateOrder] Response received - StatusCode: {response.StatusCode}, Body: {responseBody}");

                        // Deserialized from the string that was already read, so the content is
                        // not read a second time.
                        var errorRs = JsonConvert.DeserializeObject<PaymentWebhookCreateResponse_creatus>(responseBody);

                        if (errorRs != null)
                        {
                            if (errorRs.success)
                            {
                                ResultId = errorRs.data.id.ToString();
                                TotalAmount = errorRs.data.amount;
                                _log.Information($"[CreateOrder] Order created successfully - OrderId: {ResultId}, Amount: {TotalAmount}");
                                // CashBox_GetOrderStatus_creatus is async void and returns at its
                                // first await, so the finally block below runs while polling
                                // carries on.
                                CashBox_GetOrderStatus_creatus(errorRs.data.id);
                            }
                            else
                            {
                                if (errorRs.error != null)
                                {
                                    _log.Warning($"[CreateOrder] Server returned error: {errorRs.error}");
                                    await ShowAlert(errorRs.error, "", true);
                                }
                            }
                        }
                        else
                        {
                            _log.Warning("[CreateOrder] Failed to parse response - Response was null");
                            await ShowAlert("Connection errors", "", true);
                        }
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                // An HttpClient timeout surfaces as TaskCanceledException. It is caught before the
                // general Exception so that it gets its own message.
                _logError.Error(ex, $"[CreateOrder] Timeout/Canceled - Amount: {TotalAmount}");
                Log.Error(ex, MethodBase.GetCurrentMethod().Name + " timeout/canceled\n");
                await ShowAlert("Connection timeout", ex.Message, true);
            }
            catch (HttpRequestException ex)
            {
                // Network failures such as an unreachable host arrive as HttpRequestException.
                _logError.Error(ex, $"[CreateOrder] Connection error - Amount: {TotalAmount}, Host: {WebHookConfig?.host}");
                Log.Error(ex, MethodBase.GetCurrentMethod().Name + " connection error\n");
                await ShowAlert("Connection problem", ex.Message, true);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, $"[CreateOrder] Unexpected error - Amount: {TotalAmount}");
                Log.Error(ex, MethodBase.GetCurrentMethod().Name + " unexpected error\n");
                await ShowAlert("Unexpected error", ex.Message, true);
            }
            finally
            {
                // Turns the Cancel button back on after every outcome, including after polling has
                // started. WIP polls then set it from isCancellationIssued.
                EnableCancelButton = true;
            }
        }

        /// <summary>
        /// Creates a cash-out on the machine using post_dispense_path. On success it stores data.id
        /// as ResultId and the returned amount, then polls CashBox_GetDispenseStatus_creatus with
        /// rs.wipId, which is a different id from data.id.
        /// </summary>
        public async void SendWebHookCreateDispense_creatus()
        {
            _log.Information("[SendWebHookCreateDispense_creatus] Starting dispense creation - Amount: {Amount}, Host: {Host}", TotalAmount, WebHookConfig.host);
            try
            {
                var header = InitialHttpHeader();

                EnableCancelButton = false;

                ClientReqID = Nanoid.Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 10) + "-" + (dbName ?? "-");


                maxRetries = WebHookConfig.wait_success_status_duration;
                var createDispensePath = WebHookConfig.post_dispense_path;
                var getStatusPath = WebHookConfig.get_status_path;
                var getStatusInterval = WebHookConfig.get_status_interval;
                var waitSuccessStatus = WebHookConfig.wait_success_status_duration;

                using (var client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }
                    var request = new { reqID = ClientReqID, posId = "oblarex-01", amount = TotalAmount, machineID = WebHookConfig.machine_id };
                    var url = WebHookConfig.host + createDispensePath;

                    _log.Information("[SendWebHookCreateDispense_creatus] Sending request - URL: {Url}, ReqId: {ReqId}, Amount: {Amount}, MachineId: {MachineId}",
                        url, ClientReqID, TotalAmount, WebHookConfig.machine_id);

                    using (var response = await client.PostAsJsonAsync(url, request))
                    using (HttpContent HttpContent = response.Content)
                    {
                        string result = await HttpContent.ReadAsStringAsync();
                        _log.Information("[SendWebHookCreateDispense_creatus] Response received - StatusCode: {StatusCode}, Body: {Body}", response.StatusCode, result);
                        Log.Information("CreateDispense Response: " + result);

                        var rs = await HttpContent.ReadAsAsync<PaymentWebhookCreateDispenseResponse_creatus>();

                        if (rs != null)
                        {
                            if (rs.success)
                            {
                                ResultId = rs.data.id.ToString();
                                _log.Information("[SendWebHookCreateDispense_creatus] Dispense created successfully - ResultId: {ResultId}, Amount: {Amount}, WipId: {WipId}",
                                    ResultId, rs.data.amount, rs.wipId);

                                TotalAmount = rs.data.amount;
                                // Dispense status is looked up by wipId, while a later cancel uses
                                // ResultId, which holds data.id.
                                CashBox_GetDispenseStatus_creatus(rs.wipId);
                            }
                            else
                            {
                                _log.Warning("[SendWebHookCreateDispense_creatus] Dispense creation failed - Message: {Message}", rs.message);
                                // The service message is shown when there is one, otherwise
                                // "Unknow error".
                                await ShowAlert(rs.message ?? "Unknow error", "", true);
                            }
                        }
                        else
                        {
                            _log.Warning("[SendWebHookCreateDispense_creatus] Dispense creation failed - result is null");
                            await ShowAlert("Connection errors", "", true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[SendWebHookCreateDispense_creatus] Error during dispense creation");
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                await ShowAlert("ErrorConnectionTimeout".Translate(), e.Message.ToString(), true);
            }
        }

        /// <summary>
        /// Polls a cash-in order with host + get_status_path + "/wip?id=" + id. Finished or SUCCESS
        /// closes the dialog with cashin and the reqID as order_id. ERROR and CANCELED end with an
        /// alert. Running out of polls cancels or asks the user, depending on
        /// allow_timeout_payment.
        /// </summary>
        public async void CashBox_GetOrderStatus_creatus(long id)
        {
            try
            {
                using (HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }

                    var getStatusPath = WebHookConfig.get_status_path;

                    var url = $"{WebHookConfig.host}{getStatusPath}/wip?id={id}";

                    while (retryCount <= maxRetries)
                    {
                        try
                        {
                            using (var response = await client.GetAsync(url))
                            using (HttpContent HttpContent = response.Content)
                            {
                                string result = await HttpContent.ReadAsStringAsync();

                                Log.Information("GetStatus Response: " + result);

                                var errorRs = await HttpContent.ReadAsAsync<PaymentWebhookGetStatusResponse_creatus>();

                                if (errorRs != null)
                                {
                                    // An explicit failure flag ends polling at once with the
                                    // service's error text.
                                    if (errorRs.success == false)
                                    {
                                        await ShowAlert(errorRs.error, "", true);
                                        return;
                                    }

                                    string status = errorRs.data.status;
                                    double cashin = errorRs.data.cashin;

                                    // Both "Finished" and "SUCCESS" count as paid. The comparison
                                    // is case-sensitive, so each spelling has to match the enum
                                    // exactly.
                                    if (status == CreatusResponseStatus.Finished.ToString() || status == CreatusResponseStatus.SUCCESS.ToString()) // Success and Finished
                                    {
                                        StatusMessage = "Success".Translate();
                                        IsWaiting = false;

                                        DialogParameters parameters = new DialogParameters();
                                        parameters.Add("cashin", errorRs.data.cashin);
                                        parameters.Add("order_id", errorRs.data.reqID);

                                        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                                        SendDebugTelegram($"success_order {errorRs.data.cashin}");
                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                    else if (status == CreatusResponseStatus.ERROR.ToString()) // Failed
                                    {
                                        StatusMessage = "Failed".Translate();
                                        IsWaiting = false;

                                        EnableCancelButton = !isCancellationIssued;
                                        await ShowAlert("Order is failed", "", true);

                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                    else if (status == CreatusResponseStatus.CANCELED.ToString()) // Cancelled
                                    {
                                        StatusMessage = "Cancelled".Translate();
                                        IsWaiting = false;

                                        await ShowAlert("Order is cancelled successfully", "", true);

                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                    else if (status == CreatusResponseStatus.WIP.ToString()) // processing 
                                    {
                                        StatusMessage = "Processing".Translate() + "...";
                                        EnableCancelButton = !isCancellationIssued;
                                    }

                                    retryCount++;

                                    if (retryCount < maxRetries)
                                    {
                                        // Repeat (loop again)
                                        if (status == CreatusResponseStatus.WIP.ToString())
                                        {
                                            if (cashin > 0)
                                            {
                                                // Example: 20 already inserted at poll 7 of 60 shows
                                                // "20฿" with "7/60 secs." underneath.
                                                StatusMessage = $"{"AlreadyPaid".Translate()} {cashin}฿\n{retryCount}/{maxRetries} secs.";
                                            }
                                            else
                                            {
                                                StatusMessage = "Connecting".Translate() + " " + $"{retryCount}/{maxRetries} secs.";
                                            }
                                        }
                                       
                                        await Task.Delay(TimeSpan.FromSeconds(1));
                                    }
                                    else
                                    {
                                        // Out of retry attempts: cancel, or let the user choose when timeout payment is allowed.
                                        if (!WebHookConfig.allow_timeout_payment)
                                        {
                                            // The cancel is started without awaiting it, and the
                                            // alert that closes the dialog follows immediately.
                                            SendWebHookCancelOrder_creatus();

                                            await ShowAlert("OrderCancelledSuccessfully".Translate(), "", true);
                                            break; // Exit the retry loop before reaching maxRetries
                                        }

                                        Utility.Instance.ShowConfirmDialog(
                                            "PaymentTimeout".Translate(),
                                            "PaymentTimeoutChoiceMessage".Translate(),
                                            "MarkAsSuccessful".Translate(),   // OK button
                                            "CancelPayment".Translate(),       // Cancel button
                                            WEB_HOOK_LOADING_DIALOG_HOST,
                                            async (bool callbackResult) =>
                                            {
                                                if (callbackResult) // User chose "Mark as Successful"
                                                {
                                                    // Cancel the order on the vendor side to clear
                                                    // its state, then confirm manually.
                                                    SendWebHookCancelOrder_creatus();

                                                    DialogParameters parameters = new DialogParameters();
                                                    // Manual success reports "MANUAL-" + ResultId with
                                                    // the full TotalAmount as cashin.
                                                    parameters.Add("order_id", "MANUAL-" + ResultId);
                                                    parameters.Add("cashin", TotalAmount);
                                                    parameters.Add("manual_note", "Manual mark due to timeout");
                                                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                                                    SendDebugTelegram("manual_success_order_timeout");
                                                }
                                                else // User chose "Cancel" — or the dialog was
                                                     // dismissed, which counts as a cancel
                                                {
                                                    SendWebHookCancelOrder_creatus();
                                                    await ShowAlert("OrderCancelledSuccessfully".Translate(), "", true);
                                                }
                                            }
                                        );

                                        break; // Exit the retry loop before reaching maxRetries
                                    }

                                }
                                else
                                {
                                    // An unreadable response counts as a try, the same as a failed
                                    // request.
                                    retryCount++;
                                    if (retryCount > maxRetries)
                                    {
                                        await ShowAlert("ErrorConnectionFailed".Translate(), "", true);
                                    }
                                    else
                                    {
                                        await Task.Delay(TimeSpan.FromSeconds(1));
                                    }
                                }
                            }

                            Log.Warning("Maximum retry limit reached. Stopping attempts.");
                        }
                        catch (Exception e)
                        {
                            // A failed poll counts as a try; polling continues after one second
                            // until the limit is passed.
                            Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                            retryCount++;
                            StatusMessage = "Connecting".Translate() + $" {retryCount}/{maxRetries} secs. - failed last time";
                            if (retryCount > maxRetries)
                            {
                                await ShowAlert("ErrorConnectionFailed".Translate(), "", true);
                            }
                            else
                            {
                                await Task.Delay(TimeSpan.FromSeconds(1));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Polls a dispense with host + get_dispense_status_path + "/wip?id=" + id. On success it
        /// prints a voucher and closes the dialog with only order_id. Unlike the order polls,
        /// running out of polls always cancels the dispense; allow_timeout_payment is not
        /// consulted.
        /// </summary>
        public async void CashBox_GetDispenseStatus_creatus(long id)
        {
            try
            {
                using (HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }

                    var getStatusPath = WebHookConfig.get_dispense_status_path;

                    var url = $"{WebHookConfig.host}{getStatusPath}/wip?id={id}";

                    while (retryCount <= maxRetries)
                    {
                        try
                        {
                            using (var response = await client.GetAsync(url))
                            using (HttpContent HttpContent = response.Content)
                            {
                                string result = await HttpContent.ReadAsStringAsync();

                                Log.Information("GetStatus Response: " + result);

                                var errorRs = await HttpContent.ReadAsAsync<PaymentWebhookGetStatusResponse_creatus>();

                                if (errorRs != null)
                                {
                                    if (errorRs.success == false)
                                    {
                                        await ShowAlert(errorRs.error, "", true);
                                        return;
                                    }

                                    string status = errorRs.data.status;


                                    // Success is checked here for either "SUCCESS" or "Finished",
                                    // in the opposite order from the order poll; the result is the
                                    // same.
                                    if (status == CreatusResponseStatus.SUCCESS.ToString() || status == CreatusResponseStatus.Finished.ToString()) // Success also Finished
                                    {
                                        StatusMessage = "Success".Translate();
                                        IsWaiting = false;

                                        // One-second pause after the success text before the
                                        // voucher is printed and the dialog closes.
                                        await Task.Delay(TimeSpan.FromSeconds(1)); // delay

                                        // BuyCode is printed as the reference number, while the QR
                                        // code and order_id both come from the service's reqID.
                                        string chceckRefNum = BuyCode;

                                        // QR Code
                                        string resultQrCode = errorRs.data.reqID;
                                        string resultRefNum = errorRs.data.reqID;
                                        StatusMessage = "QRCode: " + resultQrCode + " " + "Success".Translate();
                                        IsWaiting = false;

                                        var amountDisplay = Utility.Instance.DisplayCurrencyType((double)errorRs.data.amount, DisplayCurrencyType.symbol);
                                        // Passing null as the expiry date makes PrintVoucher use
                                        // its shorter 700 layout; the start time is the current
                                        // date and time.
                                        PrintVoucher(resultQrCode, chceckRefNum, amountDisplay, GenerateStartDate() + " " + GenerateStartTime(), null);

                                        DialogParameters parameters = new DialogParameters();
                                        parameters.Add("order_id", errorRs.data.reqID);
                                        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                                        // The debug notification includes the cashin value that
                                        // the service reported for the dispense.
                                        SendDebugTelegram($"success_dispense {errorRs.data.cashin}");
                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                    else if (status == CreatusResponseStatus.ERROR.ToString()) // Failed
                                    {
                                        StatusMessage = "Failed".Translate();
                                        IsWaiting = false;

                                        EnableCancelButton = !isCancellationIssued;
                                        await ShowAlert("Order is failed", "", true);

                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                    else if (status == CreatusResponseStatus.CANCELED.ToString()) // Cancelled
                                    {
                                        StatusMessage = "Cancelled".Translate();
                                        IsWaiting = false;

                                        await ShowAlert("Order is cancelled successfully", "", true);

                                        break; // Exit the retry loop before reaching maxRetries
                                    }
                                    else if (status == CreatusResponseStatus.WIP.ToString()) // processing 
                                    {
                                        StatusMessage = "Processing".Translate() + "...";
                                        EnableCancelButton = !isCancellationIssued;
                                    }

                                    retryCount++;

                                    if (retryCount < maxRetries)
                                    {
                                        // Repeat (loop again)
                                        if (status == CreatusResponseStatus.WIP.ToString())
                                        {
                                            // While the dispense is WIP, the counter text is
                                            // replaced by a fixed prompt.
                                            StatusMessage = "Waiting to pick up money";
                                        }

                                        await Task.Delay(TimeSpan.FromSeconds(1));
                                    }
                                    else
                                    {
                                        // Out of retry attempts: cancel the dispense on the vendor side before telling the user.
                                        SendWebHookCancelOrder_creatus();
                                        // The cancel is not awaited; this alert closes the dialog.
                                        await ShowAlert("Order is cancelled due to timeout", "", true);
                                        break; // Exit the retry loop before reaching maxRetries
                                    }

                                }
                                else
                                {
                                    retryCount++;
                                    if (retryCount > maxRetries)
                                    {
                                        await ShowAlert("ErrorConnectionFailed".Translate(), "", true);
                                    }
                                    else
                                    {
                                        await Task.Delay(TimeSpan.FromSeconds(1));
                                    }
                                }
                            }

                            Log.Warning("Maximum retry limit reached. Stopping attempts.");
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                            retryCount++;
                            StatusMessage = "Connecting".Translate() + $" {retryCount}/{maxRetries} secs. - failed last time";
                            if (retryCount > maxRetries)
                            {
                                await ShowAlert("ErrorConnectionFailed".Translate(), "", true);
                            }
                            else
                            {
                                await Task.Delay(TimeSpan.FromSeconds(1));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Reads the machine balances from host + get_balances_path. An explicit failure shows the
        /// error in an alert that leaves the dialog open; exceptions are only logged.
        /// </summary>
        public async void CashBox_GetBalance_creatus()
        {
            try
            {
                using (HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }

                    var getBalancesPath = WebHookConfig.get_balances_path;

                    var url = WebHookConfig.host + getBalancesPath;

                    using (var response = await client.GetAsync(url))
                    using (HttpContent HttpContent = response.Content)
                    {
                        var rs = await HttpContent.ReadAsAsync<PaymentWebhookGetBalanceResponse_creatus>();

                        if (rs != null)
                        {
                            if (rs.success == false)
                            {
                                await ShowAlert(rs.error ?? "Error", "", false);
                                return;
                            }

                            List<PaymentWebhookGetBalanceData_creatus> balanceDetail = rs.data;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Cancels the current order or dispense with a PATCH to host + cancel_order_path + "/" +
        /// ResultId, sending reqID, machineID, cancel and refund. The outcome goes only to
        /// StatusMessage; exceptions go to both logs.
        /// </summary>
        public async void SendWebHookCancelOrder_creatus()
        {
            _log.Information("[SendWebHookCancelOrder_creatus] Starting order cancellation - ResultId: {ResultId}, ReqId: {ReqId}", ResultId, ClientReqID);
            try
            {
                var header = InitialHttpHeader();

                var cancelOrderPath = WebHookConfig.cancel_order_path;
                // Set before the request, so the polling loops keep the Cancel button off whatever
                // this request returns.
                isCancellationIssued = true; // cancelation needs to send once otherwise error
                EnableCancelButton = false;

                using (HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

                    foreach (var item in WebHookConfig.header)
                    {
                        client.DefaultRequestHeaders.Add(item.key, item.value);
                    }

                    var request = new { reqID = ClientReqID, posId = "oblarex-01", machineID = WebHookConfig.machine_id, cancel = true, refund = true };
                    var url = WebHookConfig.host + cancelOrderPath + "/" + ResultId;

                    _log.Information("[SendWebHookCancelOrder_creatus] Sending cancel request - URL: {Url}, MachineId: {MachineId}", url, WebHookConfig.machine_id);

                    var httpRequestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), url)
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")
                    };
                    using (var response = await client.SendAsync(httpRequestMessage))
                    using (HttpContent HttpContent = response.Content)
                    {
                        string responseBody = await HttpContent.ReadAsStringAsync();
                        _log.Information("[SendWebHookCancelOrder_creatus] Response received - StatusCode: {StatusCode}, Body: {Body}", response.StatusCode, responseBody);

                        // The body was already read as a string for the log; the typed read that
                        // follows comes from the same response content.
                        var rs = await HttpContent.ReadAsAsync<PaymentWebhookCancelResponse_creatus>();

                        if (rs != null)
                        {
                            if (rs.success)
                            {
                                _log.Information("[SendWebHookCancelOrder_creatus] Cancel successful - Message: {Message}", rs.message);
                                StatusMessage = rs.message;
                            }
                            else
                            {
                                if (rs.error != null)
                                {
                                    _log.Warning("[SendWebHookCancelOrder_creatus] Cancel failed - Error: {Error}", rs.error);
                                    StatusMessage = "Cancel order failed - " + rs.error;
                                }
                                else
                                {
                                    _log.Warning("[SendWebHookCancelOrder_creatus] Cancel failed - unknown error");
                                    StatusMessage = "Cancel order failed - unknow error";
                                }
                            }
                        }
                        else
                        {
                            _log.Warning("[SendWebHookCancelOrder_creatus] Cancel failed - result is null");
                            StatusMessage = "Cancel order failed - invalid response";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[SendWebHookCancelOrder_creatus] Error during order cancellation - ResultId: {ResultId}", ResultId);
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Status strings are compared with ToString() of these members, so spelling and case must
        /// match the service exactly, and renaming a member breaks the match. Finished and SUCCESS
        /// both count as success.
        /// </summary>
        public enum CreatusResponseStatus
        {
            Finished,
            ERROR,
            WIP,
            CANCELED,
            SUCCESS
        }

        /// <summary>
        /// Matched against the _tiger status text. "new" is not listed here;
        /// CashBox_GetOrderStatus_tiger checks it separately and case-insensitively.
        /// </summary>
        public enum TigerResponseStatus
        {
            success,
            failed,
            processing,
            cancel,
        }

        /// <summary>
        /// Matched case-sensitively against the generic service's status text.
        /// </summary>
        public enum GenericResponseStatus
        {
            succeeded,
            failed,
            processing,
            cancelled
        }

        /// <summary>
        /// pending is the only non-final status; while it lasts, MaybeConfirm_tigerstandalone may
        /// send a confirm.
        /// </summary>
        public enum TigerStandAloneResponseStatus
        {
            pending,
            success,
            fail,
            cancel
        }

        /// <summary>
        /// PROCESSING and CANCELLING are the non-final statuses; IsFinished_cauley treats the other
        /// three as final.
        /// </summary>
        public enum CauleyResponseStatus
        {
            PROCESSING,
            CANCELLING,
            SUCCESS,
            CANCELLED,
            FAILED
        }


        // Tiger StandAlone
        private HttpClient NewClient_tigerstandalone(string messageDigest = null)
        {
            // Builds a new client for each call, which the caller must dispose. Configured headers
            // are added when present. Every client carries a freshly created bearer JWT built from
            // client_id, client_secret and an optional message digest; only the create call passes
            // a digest, and the others pass null.
            HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler());
            client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

            if (WebHookConfig.header != null)
            {
                foreach (var item in WebHookConfig.header)
                {
                    client.DefaultRequestHeaders.Add(item.key, item.value);
                }
            }

            // A fresh JWT goes out with every request.
            string token = TigerStandAloneAuth.CreateJwt(WebHookConfig.client_id, WebHookConfig.client_secret, messageDigest);
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            return client;
        }

        /// <summary>
        /// Builds host + get_status_path + suffix. For example, id 42 with suffix "/42/confirm"
        /// gives the confirm URL. The cancel URL is built separately, from cancel_order_path.
        /// </summary>
        private string Url_tigerstandalone(string suffix)
        {
            return WebHookConfig.host + WebHookConfig.get_status_path + suffix;
        }

        /// <summary>
        /// Never returns null. A body that does not parse is logged and replaced with an empty
        /// envelope, the HTTP status is recorded, and when there is neither data nor a message,
        /// "HTTP &lt;code&gt;" becomes the message.
        /// </summary>
        private PaymentEnvelope_tigerstandalone ParseEnvelope_tigerstandalone(string json, System.Net.HttpStatusCode statusCode)
        {
            PaymentEnvelope_tigerstandalone envelope = null;
            try
            {
                envelope = JsonConvert.DeserializeObject<PaymentEnvelope_tigerstandalone>(json);
            }
            catch (Exception err)
            {
                _logError.Error(err, "[tigerstandalone] Unreadable response - HTTP {StatusCode}, Body: {Body}", (int)statusCode, json);
            }

            // Covers empty bodies and the JSON literal null, so callers only need to check
            // envelope.data.
            if (envelope == null)
                envelope = new PaymentEnvelope_tigerstandalone();

            // Recorded so that DescribeError_tigerstandalone can prefix the status code.
            envelope.httpStatus = (int)statusCode;

            // Example: an HTML 502 page fails to parse, leaving data null and no message, so the
            // message becomes "HTTP 502".
            if (envelope.data == null && string.IsNullOrWhiteSpace(envelope.message))
                envelope.message = string.Format("HTTP {0}", (int)statusCode);

            return envelope;
        }

        /// <summary>
        /// Builds the user-facing error text: "HTTP &lt;code&gt;", joined by " · " to the
        /// modelState field errors or else to the message. It falls back to the status alone, or to
        /// "Connection errors" when nothing is known.
        /// </summary>
        private string DescribeError_tigerstandalone(PaymentEnvelope_tigerstandalone envelope)
        {
            if (envelope == null)
                return "Connection errors";

            // httpStatus 0 means the envelope did not come from ParseEnvelope_tigerstandalone, so
            // no status prefix is added.
            string status = envelope.httpStatus > 0 ? string.Format("HTTP {0}", envelope.httpStatus) : "";

            // Prefer the field errors under modelState over the generic message.
            string description = DescribeModelState_tigerstandalone(envelope.modelState);
            if (string.IsNullOrWhiteSpace(description))
                description = envelope.message;

            // Example: a message that is itself "HTTP 502" equals the status, so the text is just
            // "HTTP 502" rather than the status repeated.
            if (string.IsNullOrWhiteSpace(description) || description == status)
                return string.IsNullOrWhiteSpace(status) ? "Connection errors" : status;

            // Example: status 400 with modelState {"Amount": ["must be positive"]} gives "HTTP 400
            // · Amount: must be positive".
            return !string.IsNullOrWhiteSpace(status) ? status + " · " + description : description;
        }

        // Flattens the service's modelState dictionary ({ "Amount": ["msg"] }) into one line.
        private static string DescribeModelState_tigerstandalone(Newtonsoft.Json.Linq.JToken modelState)
        {
            // Example: {"Amount": ["a", "b"], "Ref1": ""} gives "Amount: a, b; Ref1". String
            // entries are used as they are; any other JSON value is written as compact JSON.
            Newtonsoft.Json.Linq.JObject fields = modelState as Newtonsoft.Json.Linq.JObject;
            if (fields == null)
                return modelState == null ? "" : modelState.ToString(Formatting.None);

            List<string> parts = new List<string>();
            foreach (var field in fields.Properties())
            {
                Newtonsoft.Json.Linq.JArray messages = field.Value as Newtonsoft.Json.Linq.JArray;
                string text;
                if (messages != null)
                {
                    text = string.Join(", ", messages.Select(v =>
                        v.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)v : v.ToString(Formatting.None)));
                }
                else
                {
                    text = field.Value.Type == Newtonsoft.Json.Linq.JTokenType.String
                        ? (string)field.Value : field.Value.ToString(Formatting.None);
                }

                // A field whose text is empty or whitespace contributes only its name.
                parts.Add(string.IsNullOrWhiteSpace(text) ? field.Name : field.Name + ": " + text);
            }

            return string.Join("; ", parts);
        }

        /// <summary>
        /// Creates a cash payment on the machine and starts polling it. If creation fails on the
        /// first attempt and the machine reports a payment still in progress, the user is offered
        /// to cancel that payment; a confirmed cancel re-enters this method with
        /// isRetryAfterClearing true, so each chain retries at most once.
        /// </summary>
        public async void SendWebHookCreateOrder_tigerstandalone(bool isRetryAfterClearing = false)
        {
            _log.Information("[SendWebHookCreateOrder_tigerstandalone] Starting order creation - Amount: {Amount}, Host: {Host}, Retry: {Retry}", TotalAmount, WebHookConfig.host, isRetryAfterClearing);
            try
            {
                EnableCancelButton = false;
                // The counters and confirm state are reset for every new payment, including the
                // retry made after clearing a stale one.
                retryCount = 0;
                maxRetries = WebHookConfig.wait_success_status_duration;
                _tsaFullyPaidPolls = 0;
                _tsaConfirmSent = false;

                // Both credentials are needed to sign the JWT. Without them the flow stops with an
                // alert that closes the dialog.
                if (string.IsNullOrWhiteSpace(WebHookConfig.client_id) || string.IsNullOrWhiteSpace(WebHookConfig.client_secret))
                {
                    await ShowAlert("Error", "Tiger StandAlone client_id / client_secret are not configured yet!", true);
                    return;
                }

                // Note the swap: the local named ref2 holds the random id and is sent as ref1,
                // while dbName is sent as ref2.
                string ref2 = Nanoid.Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 10);
                string ref1 = dbName ?? "-";

                // Example: random part "Qw3Er5Ty7U" and dbName "shop1" give ClientReqID
                // "Qw3Er5Ty7U-shop1".
                ClientReqID = ref2 + "-" + ref1;

                // Whole amounts go out as an integer, others rounded to two decimals.
                decimal rounded = Math.Round((decimal)TotalAmount, 2, MidpointRounding.AwayFromZero);
                // Examples: 120.0 is sent as the integer 120, 12.125 rounds away from zero to
                // 12.13 and is sent as a decimal, and 45.5 stays 45.5.
                object requestAmount = rounded == decimal.Truncate(rounded) ? (object)(long)rounded : rounded;

                var request = new
                {
                    paymentType = "cash",
                    amount = requestAmount,
                    orderTitle = OrderTitle ?? "",
                    ref1 = ref2,
                    ref2 = ref1
                };

                // The request body is serialized once: the same bytes go out and are hashed.
                string requestJson = JsonConvert.SerializeObject(request);
                // The digest goes to NewClient_tigerstandalone so this request's token is created
                // with it. requestJson is then sent unchanged as the body, so nothing may
                // reserialize the request in between.
                string messageDigest = TigerStandAloneAuth.Sha256Hex(requestJson);

                using (HttpClient client = NewClient_tigerstandalone(messageDigest))
                using (var httpContent = new StringContent(requestJson, Encoding.UTF8, "application/json"))
                {
                    var url = WebHookConfig.host + WebHookConfig.post_order_path;

                    _log.Information("[SendWebHookCreateOrder_tigerstandalone] Sending request - URL: {Url}, Ref1: {Ref1}, Ref2: {Ref2}, Amount: {Amount}",
                        url, ref2, ref1, TotalAmount);

                    using (var response = await client.PostAsync(url, httpContent))
                    using (HttpContent responseContent = response.Content)
                    {
                        string result = await responseContent.ReadAsStringAsync();
                        _log.Information("[SendWebHookCreateOrder_tigerstandalone] Response received - StatusCode: {StatusCode}, Body: {Body}", response.StatusCode, result);

                        var envelope = ParseEnvelope_tigerstandalone(result, response.StatusCode);

                        // Creation counts as successful whenever data is present, whatever the
                        // HTTP status.
                        if (envelope.data != null)
                        {
                            ResultId = envelope.data.id.ToString();
                            TotalAmount = envelope.data.amount;
                            _log.Information("[SendWebHookCreateOrder_tigerstandalone] Order created successfully - PaymentId: {PaymentId}, PaymentNo: {PaymentNo}, Amount: {Amount}",
                                envelope.data.id, envelope.data.paymentNo, envelope.data.amount);
                            // Polling is async void and is not awaited, so this method ends while
                            // polling continues.
                            CashBox_GetOrderStatus_tigerstandalone(envelope.data.id);
                        }
                        else
                        {
                            string createError = DescribeError_tigerstandalone(envelope);
                            _log.Warning("[SendWebHookCreateOrder_tigerstandalone] Order creation failed - Amount: {Amount}, Error: {Error}",
                                requestAmount, createError);

                            // One retry per chain at most: offer to clear a payment still in progress.
                            if (!isRetryAfterClearing)
                            {
                                // GetCurrentPayment_tigerstandalone returns null when nothing is
                                // in progress or the lookup fails; both fall through to the plain
                                // error alert.
                                var stale = await GetCurrentPayment_tigerstandalone();
                                if (stale != null)
                                {
                                    await OfferToClearStalePayment_tigerstandalone(stale, createError);
                                    // The confirm dialog's callback now owns the flow, so this
                                    // method returns without raising an alert.
                                    return;
                                }
                            }

                            // A final failure stops the wait indicator and shows the described
                            // error in an alert that closes the dialog.
                            IsWaiting = false;
                            StatusMessage = "Failed".Translate();
                            await ShowAlert("Error", createError, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[SendWebHookCreateOrder_tigerstandalone] Error during order creation");
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                await ShowAlert("ErrorConnectionTimeout".Translate(), e.Message.ToString(), true);
            }
        }

        /// <summary>
        /// Reads the payment the machine currently holds from Url_tigerstandalone("/current"). It
        /// returns that payment's data, or null when there is none or any error occurs.
        /// </summary>
        private async Task<PaymentData_tigerstandalone> GetCurrentPayment_tigerstandalone()
        {
            try
            {
                using (HttpClient client = NewClient_tigerstandalone())
                {
                    using (var response = await client.GetAsync(Url_tigerstandalone("/current")))
                    using (HttpContent HttpContent = response.Content)
                    {
                        string result = await HttpContent.ReadAsStringAsync();
                        _log.Information("[GetCurrentPayment_tigerstandalone] StatusCode: {StatusCode}, Body: {Body}",
                            response.StatusCode, result);
                        return ParseEnvelope_tigerstandalone(result, response.StatusCode).data;
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[GetCurrentPayment_tigerstandalone] Error reading current payment");
                return null;
            }
        }

        /// <summary>
        /// Shows the API error together with the stale payment's number and amount, and any amount
        /// already paid. It then asks whether to cancel that payment. Confirming cancels it and
        /// retries the create once; declining closes this dialog with Cancel.
        /// </summary>
        private async Task OfferToClearStalePayment_tigerstandalone(PaymentData_tigerstandalone stale, string apiMessage)
        {
            _log.Warning("[OfferToClearStalePayment_tigerstandalone] Machine busy - PaymentId: {PaymentId}, PaymentNo: {PaymentNo}, TotalPay: {TotalPay}",
                stale.id, stale.paymentNo, stale.totalPay);

            // Example: message "HTTP 409", paymentNo "P-7", amount 120 and totalPay 50 give "HTTP
            // 409", a blank line, "P-7 - 120฿", then the translated already-paid label with "50฿".
            string detail = string.Format("{0}\n\n{1} - {2}฿", apiMessage, stale.paymentNo, stale.amount);
            if (stale.totalPay > 0)
                detail += string.Format("\n{0} {1}฿", "AlreadyPaid".Translate(), stale.totalPay);

            // Waits 300 ms before the confirm dialog is shown.
            await Task.Delay(300);
            Utility.Instance.ShowConfirmDialog(
                "Error",
                detail,
                "CancelPayment".Translate(),         // confirm
                "Cancel".Translate(),                // decline
                WEB_HOOK_LOADING_DIALOG_HOST,
                async (bool callbackResult) =>
                {
                    // Declining the previous transaction closes the request as a failure.
                    if (!callbackResult)
                    {
                        RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                        return;
                    }

                    // Only a confirmed cancel leads to the retry. isRetryAfterClearing true makes
                    // a second failure go straight to the error alert instead of offering to clear
                    // again.
                    bool cancelled = await CancelPayment_tigerstandalone(stale.id, "Cleared by OBLAREX before a new sale");
                    if (cancelled)
                    {
                        SendWebHookCreateOrder_tigerstandalone(isRetryAfterClearing: true);
                    }
                    else
                    {
                        // This alert closes the dialog when it is dismissed.
                        await ShowAlert("Error", "Could not cancel the payment already in progress.", true);
                    }
                }
            );
        }

        /// <summary>
        /// Polls the payment with a new client on each pass. success closes the dialog with OK, and
        /// first shows a shortfall notice when not all the change could be paid out. fail, or an
        /// unreadable status, cancels the payment and shows the error. cancel ends with an alert. A
        /// long pending payment may be confirmed, and running out of polls cancels or asks the
        /// user.
        /// </summary>
        public async void CashBox_GetOrderStatus_tigerstandalone(long id)
        {
            _log.Information("[CashBox_GetOrderStatus_tigerstandalone] Starting status polling - PaymentId: {PaymentId}, MaxRetries: {MaxRetries}", id, maxRetries);
            try
            {
                // Example: id 42 gives host + get_status_path + "/42".
                var url = Url_tigerstandalone(string.Format("/{0}", id));

                while (retryCount <= maxRetries)
                {
                    try
                    {
                        // A new client per poll means each status request carries a freshly
                        // created JWT.
                        using (HttpClient client = NewClient_tigerstandalone())
                        using (var response = await client.GetAsync(url))
                        using (HttpContent HttpContent = response.Content)
                        {
                            string result = await HttpContent.ReadAsStringAsync();

                            var envelope = ParseEnvelope_tigerstandalone(result, response.StatusCode);
                            PaymentData_tigerstandalone data = envelope.data;

                            // A response without data is treated as final: the payment is
                            // cancelled and the error is shown, instead of polling on.
                            if (data == null)
                            {
                                string loadFailure = DescribeError_tigerstandalone(envelope);
                                _log.Warning("[CashBox_GetOrderStatus_tigerstandalone] Status read failed - PaymentId: {PaymentId}, Error: {Error}",
                                    id, loadFailure);
                                await AbortWithError_tigerstandalone(id, loadFailure);
                                break;
                            }

                            string status = data.status;
                            if (status == TigerStandAloneResponseStatus.success.ToString()) // Success
                            {
                                StatusMessage = "Success".Translate();
                                IsWaiting = false;
                                // Blocks OnCancel from then on, so a late click cannot cancel a
                                // completed payment.
                                isPaymentFinished = true;

                                DialogParameters parameters = new DialogParameters();
                                // order_id is the service's paymentNo; cashin is computed by
                                // CashMachineTender.Received from amount and totalPay.
                                parameters.Add("order_id", data.paymentNo);
                                parameters.Add("cashin", CalculateCashIn_tigerstandalone(data));

                                // Computed by CashMachineTender.ChangeShort from amount, totalPay
                                // and the dispensed change, which is 0 when the response has no
                                // change data.
                                double changeShort = CalculateChangeShort_tigerstandalone(data);
                                _log.Information("[CashBox_GetOrderStatus_tigerstandalone] Payment SUCCESS - PaymentNo: {PaymentNo}, Amount: {Amount}, TotalPay: {TotalPay}, ChangeDispensed: {Dispensed}, ChangeShort: {ChangeShort}",
                                    data.paymentNo, data.amount, data.totalPay,
                                    data.change == null ? 0 : data.change.dispensed, changeShort);

                                // The shortfall alert does not close the dialog; the close with OK
                                // follows once the alert call returns.
                                if (changeShort > 0)
                                {
                                    await ShowAlert("Success".Translate(), string.Format("CashMachineChangeShort".Translate(), changeShort.ToString("N2") + "฿"));
                                }

                                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                                SendDebugTelegram(string.Format("success_order {0}", data.totalPay));
                                break; // Exit the retry loop before reaching maxRetries
                            }
                            else if (status == TigerStandAloneResponseStatus.fail.ToString()) // Failed
                            {
                                // Example: status "fail" with remark "jam" gives "status: fail ·
                                // jam"; without a remark it is just "status: fail".
                                string failureDetail = string.IsNullOrWhiteSpace(data.remark)
                                    ? "status: " + data.status
                                    : "status: " + data.status + " · " + data.remark;
                                _log.Warning("[CashBox_GetOrderStatus_tigerstandalone] Payment FAILED - PaymentId: {PaymentId}, Error: {Error}",
                                    id, failureDetail);
                                // Clear the payment on the machine before surfacing the failure.
                                await AbortWithError_tigerstandalone(id, failureDetail);
                                break; // Exit the retry loop before reaching maxRetries
                            }
                            else if (status == TigerStandAloneResponseStatus.cancel.ToString()) // Cancelled
                            {
                                _log.Information("[CashBox_GetOrderStatus_tigerstandalone] Payment CANCELLED - PaymentId: {PaymentId}", id);
                                StatusMessage = "Cancelled".Translate();
                                IsWaiting = false;
                                await ShowAlert("Order is cancelled successfully", "", true);
                                break; // Exit the retry loop before reaching maxRetries
                            }
                            else if (status == TigerStandAloneResponseStatus.pending.ToString())
                            {
                                // While pending, the Cancel button follows isCancellationIssued,
                                // and a payment that stays fully covered may be confirmed.
                                EnableCancelButton = !isCancellationIssued;

                                await MaybeConfirm_tigerstandalone(id, data);
                            }

                            retryCount++;

                            if (retryCount < maxRetries)
                            {
                                if (status == TigerStandAloneResponseStatus.pending.ToString())
                                {
                                    // Example: totalPay 80 at poll 4 of 60 shows "80฿" and "4/60
                                    // secs." on two lines.
                                    StatusMessage = data.totalPay > 0
                                        ? $"{"AlreadyPaid".Translate()} {data.totalPay}฿\n{retryCount}/{maxRetries} secs."
                                        : "Connecting".Translate() + " " + $"{retryCount}/{maxRetries} secs.";
                                }
                                await Task.Delay(TimeSpan.FromSeconds(1));
                            }
                            else
                            {
                                // Without allow_timeout_payment the payment is cancelled at once.
                                // The cancel is not awaited; it closes the dialog itself if it
                                // succeeds.
                                if (!WebHookConfig.allow_timeout_payment)
                                {
                                    _log.Warning("[CashBox_GetOrderStatus_tigerstandalone] Timeout reached - PaymentId: {PaymentId}, cancelling", id);
                                    SendWebHookCancelOrder_tigerstandalone();
                                    await ShowAlert("OrderCancelledSuccessfully".Translate(), "", true);
                                    break; // Exit the retry loop before reaching maxRetries
                                }

                                _log.Warning("[CashBox_GetOrderStatus_tigerstandalone] Timeout reached - PaymentId: {PaymentId}, showing choice dialog", id);

                                Utility.Instance.ShowConfirmDialog(
                                    "PaymentTimeout".Translate(),
                                    "PaymentTimeoutChoiceMessage".Translate(),
                                    "MarkAsSuccessful".Translate(),   // OK button
                                    "CancelPayment".Translate(),       // Cancel button
                                    WEB_HOOK_LOADING_DIALOG_HOST,
                                    async (bool callbackResult) =>
                                    {
                                        if (callbackResult) // User chose "Mark as Successful"
                                        {
                                            // Cancel the order on the vendor side to clear
                                            // its state, then confirm manually.
                                            _log.Information("[CashBox_GetOrderStatus_tigerstandalone] User chose to mark as successful manually - PaymentId: {PaymentId}", id);
                                            SendWebHookCancelOrder_tigerstandalone();

                                            DialogParameters parameters = new DialogParameters();
                                            // A manual success is reported as "MANUAL-" plus
                                            // ResultId, with the full TotalAmount as cashin.
                                            parameters.Add("order_id", "MANUAL-" + ResultId);
                                            parameters.Add("cashin", TotalAmount);
                                            parameters.Add("manual_note", "Manual mark due to timeout");
                                            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                                            SendDebugTelegram("manual_success_order_timeout");
                                        }
                                        else // User chose "Cancel" — or the dialog was
                                             // dismissed, which counts as a cancel
                                        {
                                            _log.Information("[CashBox_GetOrderStatus_tigerstandalone] User chose to cancel payment - PaymentId: {PaymentId}", id);
                                            SendWebHookCancelOrder_tigerstandalone();
                                            await ShowAlert("OrderCancelledSuccessfully".Translate(), "", true);
                                        }
                                    }
                                );

                                break; // Exit the retry loop before reaching maxRetries
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logError.Error(e, "[CashBox_GetOrderStatus_tigerstandalone] Error during status check - PaymentId: {PaymentId}, Retry: {Retry}", id, retryCount);
                        Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                        // A failed poll counts as a try and shows "failed last time". After the
                        // limit a connection-failed alert closes the dialog.
                        retryCount++;
                        StatusMessage = "Connecting".Translate() + $" {retryCount}/{maxRetries} secs. - failed last time";
                        // Back off before retrying.
                        if (retryCount > maxRetries)
                        {
                            await ShowAlert("ErrorConnectionFailed".Translate(), "", true);
                        }
                        else
                        {
                            await Task.Delay(TimeSpan.FromSeconds(1));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[CashBox_GetOrderStatus_tigerstandalone] Error during status polling - PaymentId: {PaymentId}", id);
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Amount received for the payment, as computed by CashMachineTender.Received from the bill
        /// amount and totalPay.
        /// </summary>
        private double CalculateCashIn_tigerstandalone(PaymentData_tigerstandalone data)
        {
            return CashMachineTender.Received(data.amount, data.totalPay);
        }

        /// <summary>
        /// Missing change data counts as nothing dispensed.
        /// </summary>
        private double CalculateChangeShort_tigerstandalone(PaymentData_tigerstandalone data)
        {
            double dispensed = data.change == null ? 0 : data.change.dispensed;
            return CashMachineTender.ChangeShort(data.amount, data.totalPay, dispensed);
        }

        // Number of pending polls with the amount covered before a confirm is sent.
        private const int CONFIRM_AFTER_FULLY_PAID_POLLS_tigerstandalone = 5;

        /// <summary>
        /// Counts consecutive pending polls in which totalPay covers the amount. It is reset by an
        /// underpaid poll and by each new create.
        /// </summary>
        private int _tsaFullyPaidPolls = 0;
        /// <summary>
        /// Ensures at most one confirm is sent per payment; each new create resets it.
        /// </summary>
        private bool _tsaConfirmSent = false;

        /// <summary>
        /// Sends one confirm after the payment has stayed pending with the bill covered for five
        /// polls in a row. Example: with amount 100, polls showing 100, 100 and then 50 reset the
        /// streak; the next five polls at 100 or more send the confirm on the fifth.
        /// </summary>
        private async Task MaybeConfirm_tigerstandalone(long id, PaymentData_tigerstandalone data)
        {
            if (_tsaConfirmSent)
                return;

            // An underpaid poll breaks the streak, so the five covered polls must be consecutive.
            if (data.totalPay < data.amount)
            {
                _tsaFullyPaidPolls = 0;
                return;
            }

            _tsaFullyPaidPolls++;
            if (_tsaFullyPaidPolls < CONFIRM_AFTER_FULLY_PAID_POLLS_tigerstandalone)
                return;

            // Single-shot.
            _tsaConfirmSent = true;
            _log.Warning("[MaybeConfirm_tigerstandalone] Still pending with the bill covered - PaymentId: {PaymentId}, TotalPay: {TotalPay}, Amount: {Amount}. Sending confirm.",
                id, data.totalPay, data.amount);

            // PUTs an empty JSON body to Url_tigerstandalone("/{id}/confirm"). The response is
            // only logged; the next poll shows its effect. A failure is not retried, because
            // _tsaConfirmSent is already set.
            try
            {
                using (HttpClient client = NewClient_tigerstandalone())
                using (var httpContent = new StringContent("", Encoding.UTF8, "application/json"))
                using (var response = await client.PutAsync(Url_tigerstandalone(string.Format("/{0}/confirm", id)), httpContent))
                using (HttpContent responseContent = response.Content)
                {
                    string result = await responseContent.ReadAsStringAsync();
                    _log.Information("[MaybeConfirm_tigerstandalone] Confirm response - StatusCode: {StatusCode}, Body: {Body}",
                        response.StatusCode, result);
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[MaybeConfirm_tigerstandalone] Confirm failed - PaymentId: {PaymentId}", id);
            }
        }

        /// <summary>
        /// Handles a final error by cancelling the payment on the machine and then showing the
        /// error together with whether the cancel worked.
        /// </summary>
        private async Task AbortWithError_tigerstandalone(long id, string errorText)
        {
            // The flags are set before the cancel, so OnCancel and the polling loop do not send a
            // second cancel while this one is running.
            isCancellationIssued = true;
            IsWaiting = false;
            EnableCancelButton = false;
            StatusMessage = "Failed".Translate();

            // Cancel first, then show the error.
            bool cancelled = await CancelPayment_tigerstandalone(id, "Auto-cancel by OBLAREX: " + errorText);
            // A successful cancel makes later OnCancel clicks no-ops.
            isCancelConfirmed = cancelled;

            _log.Warning("[AbortWithError_tigerstandalone] PaymentId: {PaymentId}, Error: {Error}, Cancelled: {Cancelled}", id, errorText, cancelled);

            // The alert adds either the translated cancelled message or an instruction to clear
            // the payment on the machine, and it closes the dialog when dismissed.
            string alert = errorText + "\n\n" + (cancelled
                ? "OrderCancelledSuccessfully".Translate()
                : "Cancel failed - please clear the payment on the machine.");
            await ShowAlert("Error", alert, true);
        }

        /// <summary>
        /// Cancel for the _tigerstandalone vendor, called from OnCancel and on timeout. When no
        /// payment id is known it just closes the dialog. Otherwise it cancels on the machine:
        /// success closes the dialog with Cancel, and failure raises an alert that also closes it.
        /// </summary>
        public async void SendWebHookCancelOrder_tigerstandalone()
        {
            _log.Information("[SendWebHookCancelOrder_tigerstandalone] Starting cancellation - ResultId: {ResultId}", ResultId);
            isCancellationIssued = true; // cancelation needs to send once otherwise error
            EnableCancelButton = false;

            if (!long.TryParse(ResultId, out long id))
            {
                // No payment was ever created, so there is nothing to cancel on the machine.
                _log.Warning("[SendWebHookCancelOrder_tigerstandalone] No payment to cancel - ResultId: {ResultId}", ResultId);
                // An empty ResultId (before creation) fails TryParse, so the dialog closes with
                // Cancel without any request.
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                return;
            }

            // Awaited, unlike the older vendors' cancels, so the dialog is closed only after the
            // machine has answered.
            bool cancelled = await CancelPayment_tigerstandalone(id, "Cancelled from OBLAREX");
            if (cancelled)
            {
                StatusMessage = "Cancelled".Translate();
                IsWaiting = false;
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
            else
            {
                await ShowAlert("Error", "Cancel failed", true);
            }
        }

        /// <summary>
        /// PUTs {remark: note} to host + cancel_order_path + "/" + id + "/cancel". It returns true
        /// when the response carries payment data, and false on an error envelope or any exception.
        /// </summary>
        private async Task<bool> CancelPayment_tigerstandalone(long id, string note)
        {
            try
            {
                var request = new { remark = note ?? "" };
                string requestJson = JsonConvert.SerializeObject(request);

                using (HttpClient client = NewClient_tigerstandalone())
                using (var httpContent = new StringContent(requestJson, Encoding.UTF8, "application/json"))
                {
                    var url = string.Format("{0}{1}/{2}/cancel", WebHookConfig.host, WebHookConfig.cancel_order_path, id);
                    _log.Information("[CancelPayment_tigerstandalone] Sending cancel request - URL: {Url}", url);

                    using (var response = await client.PutAsync(url, httpContent))
                    using (HttpContent HttpContent = response.Content)
                    {
                        string result = await HttpContent.ReadAsStringAsync();
                        _log.Information("[CancelPayment_tigerstandalone] Response received - StatusCode: {StatusCode}, Body: {Body}", response.StatusCode, result);

                        var envelope = ParseEnvelope_tigerstandalone(result, response.StatusCode);
                        if (envelope.data != null)
                        {
                            _log.Information("[CancelPayment_tigerstandalone] Cancel successful - Status: {Status}", envelope.data.status);
                            return true;
                        }

                        _log.Warning("[CancelPayment_tigerstandalone] Cancel failed - Message: {Message}", envelope.message);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[CancelPayment_tigerstandalone] Error during cancellation - PaymentId: {PaymentId}", id);
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                return false;
            }
        }

        // Cauley
        public async void SendWebHookCreateOrder_cauley(bool isRetryAfterClearing = false)
        {
            // Creates a cash sale with a new reference and starts polling it. If creation fails
            // with TRANSACTION_IN_PROGRESS on the first attempt, the user is offered to cancel the
            // stale transaction, and a confirmed cancel re-enters this method once with
            // isRetryAfterClearing true.
            _log.Information("[SendWebHookCreateOrder_cauley] Starting sale - Amount: {Amount}, Host: {Host}, Retry: {Retry}", TotalAmount, WebHookConfig.host, isRetryAfterClearing);
            try
            {
                EnableCancelButton = false;
                // Counters are reset for each sale, including the retry after clearing a stale
                // transaction.
                retryCount = 0;
                maxRetries = WebHookConfig.wait_success_status_duration;

                // Examples: 10.125 becomes 10.13 and 10.5 stays 10.5. When
                // CauleyAmount.IsAcceptable rejects the value, only a warning is logged and the
                // request still goes out.
                double cauleyAmount = Math.Round(TotalAmount, 2, MidpointRounding.AwayFromZero);
                if (!CauleyAmount.IsAcceptable(cauleyAmount))
                    _log.Warning("[SendWebHookCreateOrder_cauley] Amount is not a quarter - the machine is expected to reject it. Amount: {Amount}", cauleyAmount);

                string refCode = Nanoid.Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 10);
                // The 10-character reference is both the request's reqID and the stored
                // ClientReqID.
                ClientReqID = refCode;

                // posId is derived by Utility.Instance.GetCauleyPosId from the configuration and
                // dbName; the cancel derives it the same way.
                string posId = Utility.Instance.GetCauleyPosId(WebHookConfig, dbName);

                var request = new
                {
                    posId = posId,
                    reqID = refCode,
                    machineID = WebHookConfig.machine_id,
                    amount = cauleyAmount,
                    comment = OrderTitle ?? ""
                };

                // The _cauley clients carry only the configured headers; no token is added.
                using (var client = NewClient_cauley())
                {
                    string requestJson = JsonConvert.SerializeObject(request);
                    using (var httpContent = new StringContent(requestJson, Encoding.UTF8, "application/json"))
                    {
                        var url = WebHookConfig.host + WebHookConfig.post_order_path;

                        _log.Information("[SendWebHookCreateOrder_cauley] Sending request - URL: {Url}, PosId: {PosId}, ReqId: {ReqId}, Amount: {Amount}",
                            url, posId, refCode, cauleyAmount);

                        using (var response = await client.PostAsync(url, httpContent))
                        using (HttpContent HttpContent = response.Content)
                        {
                            string result = await HttpContent.ReadAsStringAsync();
                            _log.Information("[SendWebHookCreateOrder_cauley] Response received - StatusCode: {StatusCode}, Body: {Body}", response.StatusCode, result);

                            var envelope = ParseEnvelope_cauley(result, response.StatusCode);

                            // Creation counts as successful whenever data is present. The returned
                            // id and amount replace ResultId and TotalAmount.
                            if (envelope.data != null)
                            {
                                ResultId = envelope.data.id.ToString();
                                TotalAmount = envelope.data.amount;
                                _log.Information("[SendWebHookCreateOrder_cauley] Sale created - Id: {Id}, Status: {Status}, Amount: {Amount}",
                                    envelope.data.id, envelope.data.status, envelope.data.amount);
                                CashBox_GetOrderStatus_cauley(envelope.data.id);
                            }
                            else
                            {
                                _log.Warning("[SendWebHookCreateOrder_cauley] Sale creation failed - Code: {Code}, Message: {Message}",
                                    envelope.error == null ? null : envelope.error.code,
                                    DescribeError_cauley(envelope.error));

                                // One retry per chain at most: offer to clear a transaction still in progress.
                                if (!isRetryAfterClearing && envelope.error != null && envelope.error.code == "TRANSACTION_IN_PROGRESS")
                                {
                                    // Only the TRANSACTION_IN_PROGRESS code, and only on the first
                                    // attempt, leads to the clearing offer; every other error goes
                                    // straight to the alert below.
                                    await OfferToClearStaleTransaction_cauley(envelope.error);
                                    return;
                                }

                                // A final failure shows DescribeError_cauley's text in an alert
                                // that closes the dialog.
                                IsWaiting = false;
                                StatusMessage = "Failed".Translate();
                                await ShowAlert("Error", DescribeError_cauley(envelope.error), true);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[SendWebHookCreateOrder_cauley] Error during sale creation");
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                await ShowAlert("ErrorConnectionTimeout".Translate(), e.Message.ToString(), true);
            }
        }

        /// <summary>
        /// GETs host + get_status_path + "/inprocess" and returns the transaction the machine is
        /// busy with. It returns null when there is none or the request fails.
        /// </summary>
        private async Task<TransactionData_cauley> GetInProcessTransaction_cauley()
        {
            try
            {
                using (HttpClient client = NewClient_cauley())
                {
                    using (var response = await client.GetAsync(WebHookConfig.host + WebHookConfig.get_status_path + "/inprocess"))
                    using (HttpContent HttpContent = response.Content)
                    {
                        string result = await HttpContent.ReadAsStringAsync();
                        _log.Information("[GetInProcessTransaction_cauley] StatusCode: {StatusCode}, Body: {Body}", response.StatusCode, result);
                        return ParseEnvelope_cauley(result, response.StatusCode).data;
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[GetInProcessTransaction_cauley] Error reading in-process transaction");
                return null;
            }
        }

        /// <summary>
        /// Finds the stale transaction's id, shows the error with any cash already inserted, and
        /// asks whether to cancel that transaction. Confirming cancels it, waits for it to settle
        /// and retries the sale once; declining closes the dialog with Cancel.
        /// </summary>
        private async Task OfferToClearStaleTransaction_cauley(ErrorInfo_cauley error)
        {
            // Prefer the in-process transaction, fall back to the id in the error.
            var stale = await GetInProcessTransaction_cauley();
            // Example: the in-process lookup fails and error.id is null, so staleId is 0 and the
            // user gets only the error alert, with nothing offered to cancel.
            long staleId = stale != null ? stale.id : (error.id ?? 0);

            _log.Warning("[OfferToClearStaleTransaction_cauley] Machine busy - Id: {Id}, CashIn: {CashIn}",
                staleId, stale == null ? 0 : stale.cashIn);

            if (staleId <= 0)
            {
                await ShowAlert("Error", DescribeError_cauley(error), true);
                return;
            }

            string detail = DescribeError_cauley(error);
            // Inserted cash is mentioned only when the in-process lookup succeeded and reported
            // more than zero.
            if (stale != null && stale.cashIn > 0)
                detail += string.Format("\n{0} {1}฿", "AlreadyPaid".Translate(), stale.cashIn);

            await Task.Delay(300);
            Utility.Instance.ShowConfirmDialog(
                "Error",
                detail,
                "CancelPayment".Translate(),         // confirm
                "Cancel".Translate(),                // decline
                WEB_HOOK_LOADING_DIALOG_HOST,
                async (bool callbackResult) =>
                {
                    // Declining the previous transaction closes the request as a failure.
                    if (!callbackResult)
                    {
                        RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                        return;
                    }

                    // A refused cancel ends with an alert. A successful one waits for the stale
                    // transaction to finish before the new sale is posted.
                    bool cancelled = await CancelTransaction_cauley(staleId);
                    if (!cancelled)
                    {
                        await ShowAlert("Error", "Could not cancel the transaction already in progress.", true);
                        return;
                    }

                    await WaitForCancelToSettle_cauley(staleId);

                    SendWebHookCreateOrder_cauley(isRetryAfterClearing: true);
                }
            );
        }

        // Polls the transaction until it has finished, for at most maxWaitSeconds.
        private async Task WaitForCancelToSettle_cauley(long id)
        {
            // Polls the transaction once a second for up to 15 ticks. It returns early when the
            // read fails or the status is final (SUCCESS, CANCELLED or FAILED); after 15 non-final
            // reads it only logs a warning and returns.
            const int maxWaitSeconds = 15;

            for (int i = 0; i < maxWaitSeconds; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));

                var current = await GetTransaction_cauley(id);
                if (current == null)
                    return;

                if (IsFinished_cauley(current.status))
                    return;
            }

            _log.Warning("[WaitForCancelToSettle_cauley] Still not settled after {Ticks}s - Id: {Id}", maxWaitSeconds, id);
        }

        /// <summary>
        /// GETs host + get_status_path + "?id=" + id and returns the transaction's data, or null on
        /// an error envelope or exception.
        /// </summary>
        private async Task<TransactionData_cauley> GetTransaction_cauley(long id)
        {
            try
            {
                using (HttpClient client = NewClient_cauley())
                {
                    using (var response = await client.GetAsync(string.Format("{0}{1}?id={2}", WebHookConfig.host, WebHookConfig.get_status_path, id)))
                    using (HttpContent HttpContent = response.Content)
                    {
                        string result = await HttpContent.ReadAsStringAsync();
                        return ParseEnvelope_cauley(result, response.StatusCode).data;
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[GetTransaction_cauley] Error reading transaction - Id: {Id}", id);
                return null;
            }
        }

        /// <summary>
        /// True for SUCCESS, CANCELLED and FAILED. PROCESSING, CANCELLING and any unknown text
        /// count as not finished.
        /// </summary>
        private bool IsFinished_cauley(string status)
        {
            return status == CauleyResponseStatus.SUCCESS.ToString()
                || status == CauleyResponseStatus.CANCELLED.ToString()
                || status == CauleyResponseStatus.FAILED.ToString();
        }

        /// <summary>
        /// Polls the sale once a second with a new client on each pass. SUCCESS closes the dialog
        /// with OK, after an alert when change was short or the machine sent a message. FAILED, or
        /// an unreadable status, cancels and shows the error. CANCELLED ends with an alert, and
        /// running out of polls cancels or asks the user.
        /// </summary>
        public async void CashBox_GetOrderStatus_cauley(long id)
        {
            _log.Information("[CashBox_GetOrderStatus_cauley] Starting status polling - Id: {Id}, MaxRetries: {MaxRetries}", id, maxRetries);
            try
            {
                // Example: id 42 gives host + get_status_path + "?id=42".
                var url = string.Format("{0}{1}?id={2}", WebHookConfig.host, WebHookConfig.get_status_path, id);

                while (retryCount <= maxRetries)
                {
                    try
                    {
                        using (HttpClient client = NewClient_cauley())
                        {
                            using (var response = await client.GetAsync(url))
                            using (HttpContent HttpContent = response.Content)
                            {
                                string result = await HttpContent.ReadAsStringAsync();

                                var envelope = ParseEnvelope_cauley(result, response.StatusCode);
                                TransactionData_cauley data = envelope.data;

                                // A read without data is treated as final: the transaction is
                                // cancelled and the error is shown.
                                if (data == null)
                                {
                                    string loadFailure = DescribeError_cauley(envelope.error);
                                    _log.Warning("[CashBox_GetOrderStatus_cauley] Status read failed - Id: {Id}, Error: {Error}", id, loadFailure);
                                    await AbortWithError_cauley(id, loadFailure);
                                    break;
                                }

                                string status = data.status;

                                if (status == CauleyResponseStatus.SUCCESS.ToString())
                                {
                                    StatusMessage = "Success".Translate();
                                    IsWaiting = false;
                                    // Blocks OnCancel once the sale has completed.
                                    isPaymentFinished = true;

                                    DialogParameters parameters = new DialogParameters();
                                    // order_id falls back to the numeric id when the machine gives
                                    // no transId.
                                    parameters.Add("order_id", string.IsNullOrWhiteSpace(data.transId) ? data.id.ToString() : data.transId);
                                    parameters.Add("cashin", CalculateCashIn_cauley(data));

                                    double changeShort = CalculateChangeShort_cauley(data);
                                    _log.Information("[CashBox_GetOrderStatus_cauley] Sale SUCCESS - Id: {Id}, Amount: {Amount}, CashIn: {CashIn}, CashOut: {CashOut}, ChangeShort: {ChangeShort}, Message: {Message}",
                                        data.id, data.amount, data.cashIn, data.cashOut, changeShort, data.message);

                                    // The alert is shown only when there is a shortfall or a
                                    // machine message. Otherwise the dialog closes at once.
                                    if (changeShort > 0 || !string.IsNullOrWhiteSpace(data.message))
                                    {
                                        string alertText = data.message ?? "";
                                        if (changeShort > 0)
                                        {
                                            string shortNotice = string.Format("CashMachineChangeShort".Translate(), changeShort.ToString("N2") + "฿");
                                            // Example: a shortfall of 5 with message "low coins"
                                            // gives the formatted shortfall notice with "5.00฿",
                                            // then "low coins" on the next line.
                                            alertText = string.IsNullOrWhiteSpace(alertText) ? shortNotice : shortNotice + "\n" + alertText;
                                        }

                                        await ShowAlert("Success".Translate(), alertText);
                                    }

                                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                                    SendDebugTelegram(string.Format("success_order {0}", data.cashIn));
                                    break; // Exit the retry loop before reaching maxRetries
                                }
                                else if (status == CauleyResponseStatus.FAILED.ToString())
                                {
                                    // Example: FAILED with message "jam" gives "status: FAILED ·
                                    // jam".
                                    string failureDetail = string.IsNullOrWhiteSpace(data.message)
                                        ? "status: " + data.status
                                        : "status: " + data.status + " · " + data.message;
                                    _log.Warning("[CashBox_GetOrderStatus_cauley] Sale FAILED - Id: {Id}, Error: {Error}", id, failureDetail);
                                    // The cash already inserted is passed on so the alert can
                                    // mention it.
                                    await AbortWithError_cauley(id, failureDetail, data.cashIn);
                                    break; // Exit the retry loop before reaching maxRetries
                                }
                                else if (status == CauleyResponseStatus.CANCELLED.ToString())
                                {
                                    _log.Information("[CashBox_GetOrderStatus_cauley] Sale CANCELLED - Id: {Id}, Message: {Message}", id, data.message);
                                    StatusMessage = "Cancelled".Translate();
                                    IsWaiting = false;

                                    // The machine's message, if any, is shown as the alert's
                                    // description.
                                    await ShowAlert("Order is cancelled successfully", data.message ?? "", true);
                                    break; // Exit the retry loop before reaching maxRetries
                                }
                                else
                                {
                                    // PROCESSING and CANCELLING
                                    EnableCancelButton = !isCancellationIssued && status == CauleyResponseStatus.PROCESSING.ToString();
                                }

                                retryCount++;

                                if (retryCount < maxRetries)
                                {
                                    // While CANCELLING, the counter text uses the translated
                                    // "Cancelled" label, for example "...  3/60 secs.".
                                    if (status == CauleyResponseStatus.CANCELLING.ToString())
                                    {
                                        StatusMessage = string.Format("{0}... {1}/{2} secs.", "Cancelled".Translate(), retryCount, maxRetries);
                                    }
                                    else if (data.cashIn > 0)
                                    {
                                        StatusMessage = $"{"AlreadyPaid".Translate()} {data.cashIn}฿\n{retryCount}/{maxRetries} secs.";
                                    }
                                    else
                                    {
                                        StatusMessage = "Connecting".Translate() + " " + $"{retryCount}/{maxRetries} secs.";
                                    }
                                    await Task.Delay(TimeSpan.FromSeconds(1));
                                }
                                else
                                {
                                    if (!WebHookConfig.allow_timeout_payment)
                                    {
                                        _log.Warning("[CashBox_GetOrderStatus_cauley] Timeout reached - Id: {Id}, cancelling", id);
                                        // The cancel is not awaited; the alert closes the dialog.
                                        SendWebHookCancelOrder_cauley();
                                        await ShowAlert("OrderCancelledSuccessfully".Translate(), "", true);
                                        break; // Exit the retry loop before reaching maxRetries
                                    }

                                    _log.Warning("[CashBox_GetOrderStatus_cauley] Timeout reached - Id: {Id}, showing choice dialog", id);

                                    Utility.Instance.ShowConfirmDialog(
                                        "PaymentTimeout".Translate(),
                                        "PaymentTimeoutChoiceMessage".Translate(),
                                        "MarkAsSuccessful".Translate(),   // OK button
                                        "CancelPayment".Translate(),       // Cancel button
                                        WEB_HOOK_LOADING_DIALOG_HOST,
                                        async (bool callbackResult) =>
                                        {
                                            if (callbackResult) // User chose "Mark as Successful"
                                            {
                                                // Cancel the order on the vendor side to clear
                                                // its state, then confirm manually.
                                                _log.Information("[CashBox_GetOrderStatus_cauley] User chose to mark as successful manually - Id: {Id}", id);
                                                SendWebHookCancelOrder_cauley();

                                                DialogParameters parameters = new DialogParameters();
                                                // A manual success is reported as "MANUAL-" +
                                                // ResultId with the full TotalAmount as cashin.
                                                parameters.Add("order_id", "MANUAL-" + ResultId);
                                                parameters.Add("cashin", TotalAmount);
                                                parameters.Add("manual_note", "Manual mark due to timeout");
                                                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                                                SendDebugTelegram("manual_success_order_timeout");
                                            }
                                            else // User chose "Cancel" — or the dialog was
                                                 // dismissed, which counts as a cancel
                                            {
                                                _log.Information("[CashBox_GetOrderStatus_cauley] User chose to cancel payment - Id: {Id}", id);
                                                SendWebHookCancelOrder_cauley();
                                                await ShowAlert("OrderCancelledSuccessfully".Translate(), "", true);
                                            }
                                        }
                                    );

                                    break; // Exit the retry loop before reaching maxRetries
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logError.Error(e, "[CashBox_GetOrderStatus_cauley] Error during status check - Id: {Id}, Retry: {Retry}", id, retryCount);
                        Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                        // A failed poll counts as a try. After the limit a connection-failed alert
                        // closes the dialog.
                        retryCount++;
                        StatusMessage = "Connecting".Translate() + $" {retryCount}/{maxRetries} secs. - failed last time";
                        // Back off before retrying.
                        if (retryCount > maxRetries)
                        {
                            await ShowAlert("ErrorConnectionFailed".Translate(), "", true);
                        }
                        else
                        {
                            await Task.Delay(TimeSpan.FromSeconds(1));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[CashBox_GetOrderStatus_cauley] Error during status polling - Id: {Id}", id);
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Amount received for the sale, as computed by CashMachineTender.Received from amount and
        /// cashIn.
        /// </summary>
        private double CalculateCashIn_cauley(TransactionData_cauley data)
        {
            return CashMachineTender.Received(data.amount, data.cashIn);
        }

        /// <summary>
        /// Shortfall as computed by CashMachineTender.ChangeShort from amount, cashIn and cashOut.
        /// </summary>
        private double CalculateChangeShort_cauley(TransactionData_cauley data)
        {
            return CashMachineTender.ChangeShort(data.amount, data.cashIn, data.cashOut);
        }

        // A terminal failure is cancelled on the service before the next sale.
        private async Task AbortWithError_cauley(long id, string errorText, double cashIn = 0)
        {
            // Flags are set before the cancel so that neither OnCancel nor the timeout path sends
            // a second cancel.
            isCancellationIssued = true;
            IsWaiting = false;
            EnableCancelButton = false;
            StatusMessage = "Failed".Translate();

            // Cancel first, then show the error.
            bool cancelled = await CancelTransaction_cauley(id);
            // A successful cancel is followed by up to 15 seconds of waiting for the transaction
            // to settle before the alert appears.
            isCancelConfirmed = cancelled;

            if (cancelled)
            {
                await WaitForCancelToSettle_cauley(id);
            }

            _log.Warning("[AbortWithError_cauley] Id: {Id}, Error: {Error}, Cancelled: {Cancelled}, CashIn: {CashIn}", id, errorText, cancelled, cashIn);

            string alert = errorText;
            if (cashIn > 0)
                alert += string.Format("\n{0} {1}฿", "AlreadyPaid".Translate(), cashIn);

            // Example: "status: FAILED", followed by an already-paid line when cashIn is 30, a
            // blank line, and then either the cancelled message or an instruction to clear the
            // transaction on the machine.
            alert += "\n\n" + (cancelled
                ? "OrderCancelledSuccessfully".Translate()
                : "Cancel failed - please clear the transaction on the machine.");

            await ShowAlert("Error", alert, true);
        }

        /// <summary>
        /// Cancel for the _cauley vendor, called from OnCancel and on timeout. With no transaction
        /// id it closes the dialog. A refused cancel raises an alert that closes the dialog. An
        /// accepted cancel only updates the status text; closing is left to whatever next reads the
        /// transaction, such as the CANCELLED branch of CashBox_GetOrderStatus_cauley.
        /// </summary>
        public async void SendWebHookCancelOrder_cauley()
        {
            _log.Information("[SendWebHookCancelOrder_cauley] Starting cancellation - ResultId: {ResultId}", ResultId);
            isCancellationIssued = true; // cancelation needs to send once otherwise error
            EnableCancelButton = false;

            if (!long.TryParse(ResultId, out long id))
            {
                // No transaction was ever created, so there is nothing for the machine to cancel.
                _log.Warning("[SendWebHookCancelOrder_cauley] No transaction to cancel - ResultId: {ResultId}", ResultId);
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                return;
            }

            bool cancelled = await CancelTransaction_cauley(id);
            if (!cancelled)
            {
                await ShowAlert("Error", "Cancel failed", true);
                return;
            }

            StatusMessage = "Cancelled".Translate() + "...";
        }

        /// <summary>
        /// PATCHes host + cancel_order_path + "?id=" + id with posId, machineID and refund true. It
        /// returns true when the cancel is accepted, and also when the service answers
        /// TRANSACTION_ALREADY_FINISHED, because nothing is left to cancel. It returns false on
        /// other errors or exceptions.
        /// </summary>
        private async Task<bool> CancelTransaction_cauley(long id)
        {
            try
            {
                // posId is derived the same way as on create, so the cancel names the same point
                // of sale.
                string posId = Utility.Instance.GetCauleyPosId(WebHookConfig, dbName);
                var request = new { posId = posId, machineID = WebHookConfig.machine_id, refund = true };
                string requestJson = JsonConvert.SerializeObject(request);

                using (HttpClient client = NewClient_cauley())
                {
                    var url = string.Format("{0}{1}?id={2}", WebHookConfig.host, WebHookConfig.cancel_order_path, id);
                    _log.Information("[CancelTransaction_cauley] Sending cancel request - URL: {Url}", url);

                    var httpRequestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), url)
                    {
                        Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
                    };
                    using (var response = await client.SendAsync(httpRequestMessage))
                    using (HttpContent HttpContent = response.Content)
                    {
                        string result = await HttpContent.ReadAsStringAsync();
                        _log.Information("[CancelTransaction_cauley] Response received - StatusCode: {StatusCode}, Body: {Body}", response.StatusCode, result);

                        var envelope = ParseEnvelope_cauley(result, response.StatusCode);
                        if (envelope.data != null)
                        {
                            _log.Information("[CancelTransaction_cauley] Cancel accepted - Status: {Status}", envelope.data.status);
                            return true;
                        }

                        // Nothing left to cancel: the transaction already finished.
                        if (envelope.error != null && envelope.error.code == "TRANSACTION_ALREADY_FINISHED")
                        {
                            _log.Information("[CancelTransaction_cauley] Too late to cancel - the transaction had already finished");
                            return true;
                        }

                        _log.Warning("[CancelTransaction_cauley] Cancel failed - Code: {Code}, Message: {Message}",
                            envelope.error == null ? null : envelope.error.code,
                            DescribeError_cauley(envelope.error));
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, "[CancelTransaction_cauley] Error during cancellation - Id: {Id}", id);
                Log.Error(e, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
                return false;
            }
        }

        /// <summary>
        /// Builds a new client with the handler from Utility.Instance.GetSelfSignClientHandler, the
        /// configured timeout and the configured headers when present. The caller must dispose it.
        /// </summary>
        private HttpClient NewClient_cauley()
        {
            HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler());
            client.Timeout = TimeSpan.FromSeconds(connectionTimeout);

            if (WebHookConfig.header != null)
            {
                foreach (var item in WebHookConfig.header)
                {
                    client.DefaultRequestHeaders.Add(item.key, item.value);
                }
            }

            return client;
        }

        /// <summary>
        /// Never returns null. A body that does not parse is logged and replaced with an empty
        /// envelope, and an envelope with neither data nor error is given an error whose code and
        /// message are both "HTTP &lt;code&gt;".
        /// </summary>
        private TransactionEnvelope_cauley ParseEnvelope_cauley(string json, System.Net.HttpStatusCode statusCode)
        {
            TransactionEnvelope_cauley envelope = null;
            try
            {
                envelope = JsonConvert.DeserializeObject<TransactionEnvelope_cauley>(json);
            }
            catch (Exception err)
            {
                _logError.Error(err, "[cauley] Unreadable response - HTTP {StatusCode}, Body: {Body}", (int)statusCode, json);
            }

            if (envelope == null)
                envelope = new TransactionEnvelope_cauley();

            // Example: an empty 500 response ends up with code and message both set to "HTTP 500",
            // which DescribeError_cauley prints once.
            if (envelope.data == null && envelope.error == null)
                envelope.error = new ErrorInfo_cauley { code = string.Format("HTTP {0}", (int)statusCode), message = string.Format("HTTP {0}", (int)statusCode) };

            return envelope;
        }

        /// <summary>
        /// Turns an error into display text. Example: code "TRANSACTION_IN_PROGRESS" with message
        /// "busy" gives "TRANSACTION_IN_PROGRESS: busy". When code and message are equal, the text
        /// appears once; with only one of them present, that one is used; with neither, or no error
        /// at all, the result is "Connection errors".
        /// </summary>
        private string DescribeError_cauley(ErrorInfo_cauley error)
        {
            if (error == null)
                return "Connection errors";

            bool hasCode = !string.IsNullOrWhiteSpace(error.code);
            bool hasMessage = !string.IsNullOrWhiteSpace(error.message);

            if (hasCode && hasMessage)
                return error.message == error.code ? error.code : error.code + ": " + error.message;

            return hasCode ? error.code : (hasMessage ? error.message : "Connection errors");
        }

        /// <summary>
        /// Returns a new single-entry map with the JSON Content-Type on every call.
        /// </summary>
        private Dictionary<string, string> InitialHttpHeader()
        {
            Dictionary<string, string> headerData = new Dictionary<string, string>
            {
                { "Content-Type", "application/json" },
            };
            return headerData;
        }

        /// <summary>
        /// Sends a short payment summary to the PAYMENT_HOOK notification channel, at most ten
        /// times for the shared counter in Utility.Instance.
        /// </summary>
        private void SendDebugTelegram(string action)
        {
            // Post-increment: calls made while the counter is 0 to 9 send a message, later calls
            // return, and every call still raises the counter. The first message is therefore
            // numbered 1.
            if (Utility.Instance.cashMachineTelegramDebuggingCount++ >= 10) // pos session
            {
                return;
            }

            string version = Utility.Instance.Version;
            string vendor = WebHookConfig.vendor_id;
            string host = WebHookConfig.host;
            string shopInfo_debug = Utility.Instance.ShopInfo;            
            string platform = "Windows";

            // summary
            string message = vendor + "-Action #" + Utility.Instance.cashMachineTelegramDebuggingCount + ": " + action + "\nHost: " + host + "\n" + shopInfo_debug + "\nPlatform: " + platform + "\nTotal: " + TotalAmount + "\nVer: " + version;

            // The message gives vendor, action number, action, host, shop info, platform,
            // TotalAmount and version, one item per line.
            Utility.Instance.NotifyTelegramCodeMobiles(message, TelegramChannel.PAYMENT_HOOK);
        }

        /// <summary>
        /// The current local date as day-month-year with a four-digit year.
        /// </summary>
        private string GenerateStartDate()
        {
            string date = DateTime.Now.ToString("dd-MM-yyyy");
            return date;
        }

        /// <summary>
        /// The local date one day ahead, in the same day-month-year format as GenerateStartDate.
        /// </summary>
        private string GenerateExpireDate()
        {
            DateTime currentDate = DateTime.Now;
            string expirationDate = currentDate.AddDays(1).ToString("dd-MM-yyyy");

            return expirationDate;
        }

        /// <summary>
        /// The current local time on a 24-hour clock, with seconds.
        /// </summary>
        private string GenerateStartTime()
        {
            string time = DateTime.Now.ToString("HH:mm:ss");
            return time;
        }
        /// <summary>
        /// Adding a day does not change the time of day, so the expiry time equals the start time
        /// and the validity window is exactly one day.
        /// </summary>
        private string GenerateExpireTime()
        {
            string time = DateTime.Now.AddDays(1).ToString("HH:mm:ss");
            return time;
        }

        /// <summary>
        /// Sends a "CashMachineView" analytics event with the given EventAction.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Dictionary<string, string> analytics = new Dictionary<string, string>
            {
                { "EventAction", eventAction },
            };
            Analytics.TrackEvent("CashMachineView", analytics);
        }

        /// <summary>
        /// Sends the same analytics event with EventAction "Navigate". OnDialogOpened calls it
        /// after starting the flow.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Dictionary<string, string> analytics = new Dictionary<string, string>
            {
                { "EventAction", "Navigate" },
            };
            Analytics.TrackEvent("CashMachineView", analytics);
        }

        /// <summary>
        /// Always true, so the dialog service may close the dialog at any stage, including while a
        /// poll is still running.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Marks the view model as closed so that ShowAlert stops raising alerts.
        /// </summary>
        public void OnDialogClosed()
        {
            IsClosed = true;
        }

        /// <summary>
        /// Maps each known vendor_id to a display name and falls back to the raw id, or "" when it
        /// is null. The detail line joins the trimmed model and "ID " + machine_id; for example,
        /// model " X1 " and id "M7" give "X1  ·  ID M7".
        /// </summary>
        private void UpdateVendorInfo()
        {
            if (WebHookConfig == null)
            {
                VendorName = "";
                VendorDetail = "";
                return;
            }

            string name;
            switch (WebHookConfig.vendor_id)
            {
                case "tigercashbox": name = "Tiger Cashbox"; break;
                case "tigerstandalone": name = "Tiger Standalone"; break;
                case "creatuscashbox": name = "Creatus Cashbox"; break;
                case "cauley": name = "Cauley"; break;
                case "genericcashbox": name = "Generic Cashbox"; break;
                case "easyprint": name = "EasyPrint"; break;
                default: name = WebHookConfig.vendor_id ?? ""; break;
            }
            VendorName = name;

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(WebHookConfig.machine_model))
                parts.Add(WebHookConfig.machine_model.Trim());
            if (!string.IsNullOrWhiteSpace(WebHookConfig.machine_id))
                parts.Add("ID " + WebHookConfig.machine_id.Trim());

            VendorDetail = string.Join("  ·  ", parts);
        }

        /// <summary>
        /// Shows an alert on this dialog's host unless the dialog is already closed. When
        /// closeDialogWhenCloseAlert is true, the wait indicator stops immediately and dismissing
        /// the alert closes the dialog with Cancel; when it is false, the alert leaves the dialog
        /// open.
        /// </summary>
        private async Task ShowAlert(string message, string description = "", bool closeDialogWhenCloseAlert = false)
        {
            // The wait indicator stops even when the dialog is already closed and no alert is
            // shown.
            if (closeDialogWhenCloseAlert)
                IsWaiting = false;
            if (!IsClosed)
            {
                if (closeDialogWhenCloseAlert)
                {
                    _log.Information("[Close-Audit] Closing alert raised - waiting for dismissal to close the dialog. Message: {Message}", message);
                }

                // The alert is always shown on this dialog's own host; dismissing it closes the dialog when requested.
                await Utility.Instance.ShowAlertDialogAsync(message, description, "", WEB_HOOK_LOADING_DIALOG_HOST, () =>
                {
                    if (closeDialogWhenCloseAlert)
                    {
                        _log.Information("[Close-Audit] Alert dismissed - requesting dialog close");
                        RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                    }
                });
            }
        }

        /// <summary>
        /// Prints a QR voucher on the enabled default printer. It lays out a VoucherTemplateView
        /// off-screen, captures it as a bitmap and sends the bitmap to a USB or network printer,
        /// then disposes the bitmap. Any failure, including a non-numeric print scale or port, is
        /// shown on the root dialog host.
        /// </summary>
        public async void PrintVoucher(string voucherCode, string refNumber, string amount, string startDate, string expireDate)
        {
            try
            {
                // The work runs on the UI thread because the voucher view is a WPF element.
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    List<Printer> printers = await SQLiteHelper.Instance.GetPrinterAllAsync();
                    Printer dPrinter = printers.Where(item => item.isEnablePrinter && item.isDefault).FirstOrDefault();
                    // Without an enabled default printer, a new blank Printer is used instead.
                    Printer defPrinter = dPrinter != null ? dPrinter : new Printer();
                    BitmapImage qrcodeImage = Utility.Instance.GenerateQRcodeURL(voucherCode);

                    VoucherData voucherData = new VoucherData
                    {
                        VoucherCode = voucherCode,
                        RefNumber = refNumber,
                        Amount = amount,
                        QRCodeImage = qrcodeImage,
                        StartDate = startDate,
                        ExpireDate = expireDate
                    };

                    var viewElement = new VoucherTemplateView();
                    viewElement.DataContext = voucherData;

                    // Measuring with unbounded size and arranging at the desired size lays out the
                    // view without it ever being shown on screen.
                    viewElement.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    viewElement.Arrange(new Rect(viewElement.DesiredSize));

                    // A voucher without an expiry date gets the shorter layout height.
                    if (expireDate == null)
                    {
                        viewElement.Height = 700; // A partical size
                    } else
                    {
                        viewElement.Height = 850; // A partical size
                    }

                    viewElement.UpdateLayout();

                    System.Drawing.Bitmap RawImageBitmap = null;
                    try
                    {
                        RawImageBitmap = Utility.Instance.CaptureElementToBitmap(viewElement);

                        int printerInterface = defPrinter.PrinterInterface;
                        int printerType = defPrinter.PrinterType;
                        int printWidth = defPrinter.PrintWidth;
                        // PrintScaleThermal is stored as text; a value that is not numeric throws
                        // here and ends in the error alert.
                        int printScale = int.Parse(defPrinter.PrintScaleThermal);
                        bool isEnableCutPaper = defPrinter.isEnableCutPaper;
                        bool isEnableBeepSound = defPrinter.isEnableBeepSound;
                        string printerName = defPrinter.PrinterName;
                        string ipAddress = defPrinter.IpAddress;
                        // The port is parsed only for network printers; any other interface uses
                        // 0.
                        int port = printerInterface == (int)PrinterInterface.IP ? int.Parse(defPrinter.Port) : 0;
                        // Thermal printers use the thermal ESC/POS mode; every other printer type
                        // uses the general ESC/POS mode.
                        int printImageMode = printerType == (int)PrinterType.Thermal ? (int)PrintModeEnum.ESCPosThermal : (int)PrintModeEnum.ESCPosAllDevice;
                        // Example: a footer margin of 150 is raised to the minimum of 200, giving
                        // 2 feeds before the cut; 350 gives ceiling(3.5) = 4.
                        int cutMM = Math.Max(defPrinter.WhiteSpaceFooterReceipt, 200);
                        int feedBeforeCut = DoubleExtension.ToInt(Math.Ceiling(cutMM / 100d));
                        // Printing happens only when the chosen interface has a printer name (USB)
                        // or an IP address (network); otherwise nothing is printed.
                        if (printerInterface == (int)PrinterInterface.USB && !string.IsNullOrWhiteSpace(printerName))
                        {
                            RawPrinterHelper.PrinterReceiptUSB(RawImageBitmap, printWidth, printScale, printerName, isEnableCutPaper, 24, printImageMode, feedBeforeCut);
                        }
                        else if (printerInterface == (int)PrinterInterface.IP && !string.IsNullOrWhiteSpace(ipAddress))
                        {
                            // The network print gets its own copy, so the bitmap is disposed only once below.
                            using (System.Drawing.Bitmap cloned = (System.Drawing.Bitmap)RawImageBitmap.Clone())
                            {
                                // The network send runs on a worker thread with its own cloned
                                // bitmap, which is disposed when the using block ends.
                                int invokeResult = await Task.Run(() => RawPrinterHelper.PrinterReceiptNetwork(cloned, printWidth, printScale, ipAddress, port, isEnableCutPaper, isEnableBeepSound, 24, printImageMode, feedBeforeCut, 5000));
                            }
                        }
                    }
                    finally
                    {
                        // The captured bitmap is disposed whether printing succeeded, was skipped
                        // or threw.
                        if (RawImageBitmap != null)
                        {
                            RawImageBitmap.Dispose();
                            RawImageBitmap = null;
                        }
                    }
                });
            }
            catch (Exception err)
            {
                // Errors go to the root dialog host rather than this dialog's host, and the call
                // is not awaited.
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), err.Message, "", "RootDialogHost");
            }
        }
    }
}
