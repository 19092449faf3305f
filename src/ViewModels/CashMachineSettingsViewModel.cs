/*
 * Drives a settings dialog for a cash machine. The settings are kept as one JSON string,
 * WebHookJSONConfig, which is read from and written back to Utility.Instance.SolveNorettings and
 * stored through SQLiteHelper. On construction the stored JSON is parsed into Configuration, and
 * IsConfigured picks between the configured summary state and the editing state. While editing,
 * the user picks a bundled JSON template that fills the editor. Saving checks the package flags
 * and the JSON syntax, writes the JSON back and parses it again. The test command sends
 * vendor-specific calls chosen by Configuration.vendor_id and shows what comes back in an alert
 * inside this dialog's own dialog host.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json.Linq;
using solbeto.DatabaseServices;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System.Net.Http;
using static solbeto.Helper.Utility;
using System.Windows;
using solbeto.Model;
using solbeto.Services;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using solbeto.Helper;
using solbeto.Views;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using solbeto.Extensions;
using SkiaSharp;
using Nanoid = NanoidDotNet;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Prism dialog view model. Its state moves between IsConfigured true, where the summary and
    /// the test, edit and revoke commands apply, and false, where raw JSON is edited and saved.
    /// RequestClose is raised only by OnCancel, by OnCancelSave when nothing is stored, and by
    /// OnSave when the JSON is blank.
    /// </summary>
    public class CashMachineSettingsViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Every alert and confirmation this class opens is shown in the dialog host with this
        /// identifier, so the dialogs appear inside the settings dialog.
        /// </summary>
        private const string WEB_HOOK_SETTINGS_DIALOG_HOST = "CashMachineSettingDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Placeholder title. OnDialogOpened replaces it with the translated title followed by the
        /// application version.
        /// </summary>
        private string _title = "ตั้งค่า Cash Machine";
        private CashMachineConfiguration _configuration;
        private bool _isConfigured;
        private UserPackageBalancesData _packageBalance;
        /// <summary>
        /// Raw JSON text that is edited, saved and cleared. Configuration is rebuilt from it only
        /// in LoadConfiguration, so changes to this string do not show up in Configuration until a
        /// save succeeds.
        /// </summary>
        private string _webHookJSONConfig;
        private string _configurationSummary;
        private ObservableCollection<ConfigurationFileItem> _configurationFiles;
        private ConfigurationFileItem _selectedConfigurationFile;

        private DelegateCommand _cancelSaveCommand;
        private DelegateCommand _saveCommand;
        private DelegateCommand _togglePayWithMachineOnlyCommand;
        private DelegateCommand _toggleAllowPaymentOnlyWebhookSuccessCommand;
        private DelegateCommand _revokeCommand;
        private DelegateCommand _cancelCommand;
        private DelegateCommand _testCommand;
        private DelegateCommand _editCommand;
        private DelegateCommand _openHelpCommand;

        public CashMachineSettingsViewModel(IEventAggregator ea, IShopsRepository repository, IDialogService dialogService)
        {
            _ea = ea;
            _repository = repository;
            _dialogService = dialogService;
            LoadConfiguration();
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public CashMachineConfiguration Configuration
        {
            get => _configuration;
            set => SetProperty(ref _configuration, value);
        }

        public bool IsConfigured
        {
            get => _isConfigured;
            set => SetProperty(ref _isConfigured, value);
        }

        public UserPackageBalancesData PackageBalance
        {
            get => _packageBalance;
            set => SetProperty(ref _packageBalance, value);
        }

        public string WebHookJSONConfig
        {
            get => _webHookJSONConfig;
            set => SetProperty(ref _webHookJSONConfig, value);
        }

        public string ConfigurationSummary
        {
            get => _configurationSummary;
            set => SetProperty(ref _configurationSummary, value);
        }

        public ObservableCollection<ConfigurationFileItem> ConfigurationFiles
        {
            get => _configurationFiles;
            set => SetProperty(ref _configurationFiles, value);
        }

        /// <summary>
        /// Each non-null assignment loads that template's JSON into WebHookJSONConfig, even when
        /// the same item is set again. Setting null only clears the selection and leaves the editor
        /// text as it is.
        /// </summary>
        public ConfigurationFileItem SelectedConfigurationFile
        {
            get => _selectedConfigurationFile;
            set
            {
                SetProperty(ref _selectedConfigurationFile, value);
                if (value != null)
                {
                    LoadConfigurationFromFile(value.FileName);
                }
            }
        }

        /// <summary>
        /// Each command is created on the first read and then cached in its backing field, so
        /// bindings always get the same instance. None of the commands has a CanExecute condition.
        /// </summary>
        public DelegateCommand CancelSaveCommand => _cancelSaveCommand ?? (_cancelSaveCommand = new DelegateCommand(OnCancelSave));
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave));
        public DelegateCommand TogglePayWithMachineOnlyCommand => _togglePayWithMachineOnlyCommand ?? (_togglePayWithMachineOnlyCommand = new DelegateCommand(OnTogglePayWithMachineOnly));
        public DelegateCommand ToggleAllowPaymentOnlyWebhookSuccessCommand => _toggleAllowPaymentOnlyWebhookSuccessCommand ?? (_toggleAllowPaymentOnlyWebhookSuccessCommand = new DelegateCommand(OnToggleAllowPaymentOnlyWebhookSuccess));
        public DelegateCommand RevokeCommand => _revokeCommand ?? (_revokeCommand = new DelegateCommand(OnRevoke));
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));
        public DelegateCommand TestCommand => _testCommand ?? (_testCommand = new DelegateCommand(OnTest));
        public DelegateCommand EditCommand => _editCommand ?? (_editCommand = new DelegateCommand(OnEdit));
        public DelegateCommand OpenHelpCommand => _openHelpCommand ?? (_openHelpCommand = new DelegateCommand(OnOpenHelp));

        /// <summary>
        /// Opens an external help playlist in the default browser through Utility.OpenUrl.
        /// </summary>
        private void OnOpenHelp()
        {
            Utility.OpenUrl("https://www.youtube.com/playlist?list=PLLY3S2Fbhi2BeEC0tekPqP2OrKD6KBE60");
        }

        /// <summary>
        /// Tests the configured machine by branching on Configuration.vendor_id. One outer catch
        /// covers every branch, so a null Configuration, a network error or a null balance.data
        /// ends in the generic "Test Cash Machine Failed" alert. The method is async void, so
        /// nothing outside it waits for the test to finish.
        /// </summary>
        private async void OnTest()
        {
            try
            {
                // GENERIC CASH BOX CONFIG CHECK
                if (this.Configuration.vendor_id == "genericcashbox")
                {
                    // A null result means the balance call failed. Any other result is listed one
                    // line per denomination, and two sums follow from it.
                    var balance = await Utility.Instance.CashBox_GetBalance_generic(this.Configuration);
                    if (balance != null)
                    {
                        List<Denomination> denominations = new List<Denomination>();
                        denominations.Clear();

                        foreach (var b in balance.data)
                        {
                            // Trailing ".00" is removed for display, so a denom of "20.00" is
                            // shown as "20". The numeric value is still used for the totals.
                            denominations.Add(new Denomination()
                            {
                                denom = b.denom.Replace(".00", ""),
                                name = b.denom.Replace(".00", ""),
                                value = b.value,
                                qty = b.qty,
                                type = Utility.Instance.MapGenericTypeToDenominationType(b.type)
                            });
                        }

                        // Total is the sum of qty × value. For example, 3 × 20 plus 5 × 1 gives
                        // 65.
                        double totalAmount = 0;
                        foreach (var b in balance.data)
                        {
                            totalAmount += b.qty * b.value;
                        }

                        // The "Changable" figure counts only the notes and coins in the stacker:
                        // inStacker × value, so 2 × 20 gives 40.
                        double totalStackerAmount = 0;
                        foreach (var b in balance.data)
                        {
                            totalStackerAmount += b.inStacker * b.value;
                        }

                        var detailsList = string.Join("\n", denominations
                            .Select(d => $"{d.denom} x {d.qty} {GetDenomiationUnitName(d.type)}"));

                        ShowAlertDialog(StringExtenstions.Translate("TestCashMachine"), $"Success\nTotal: {totalAmount}\nChangable: {totalStackerAmount}\n{detailsList}");
                    }
                    else
                    {
                        ShowAlertDialog(StringExtenstions.Translate("TestCashMachine"), "Failed");
                    }
                }
                // CREATUS CASH BOX CONFIG CHECK
                else if (this.Configuration.vendor_id == "creatuscashbox")
                {
                    // Same report as the branch above, except that quantity and total use
                    // inventoryQty instead of qty, and the type mapping goes through
                    // MapCreatusTypeToDenominationType.
                    var balance = await Utility.Instance.CashBox_GetBalance_creatus(this.Configuration);
                    if (balance != null)
                    {
                        List<Denomination> denominations = new List<Denomination>();
                        denominations.Clear();

                        foreach (var b in balance.data)
                        {
                            denominations.Add(new Denomination()
                            {
                                denom = b.denom.Replace(".00", ""),
                                name = b.denom.Replace(".00", ""),
                                value = b.value,
                                qty = b.inventoryQty,
                                type = Utility.Instance.MapCreatusTypeToDenominationType(b.type)
                            });
                        }

                        double totalAmount = 0;
                        foreach (var b in balance.data)
                        {
                            totalAmount += b.inventoryQty * b.value;
                        }

                        double totalStackerAmount = 0;
                        foreach (var b in balance.data)
                        {
                            totalStackerAmount += b.inStacker * b.value;
                        }

                        var detailsList = string.Join("\n", denominations
                            .Select(d => $"{d.denom} x {d.qty} {GetDenomiationUnitName(d.type)}"));

                        ShowAlertDialog(StringExtenstions.Translate("TestCashMachine"), $"Success\nTotal: {totalAmount}\nChangable: {totalStackerAmount}\n{detailsList}");
                    }
                    else
                    {
                        ShowAlertDialog(StringExtenstions.Translate("TestCashMachine"), "Failed");
                    }
                }
                // TIGER CASH BOX CONFIG CHECK
                else if (this.Configuration.vendor_id == "tigercashbox")
                {
                    // Checks the connection by having Utility create a test order. Any non-null
                    // response is treated as success, and its contents are not examined.
                    var balance = await Utility.Instance.TestCreateOrder_tiger(this.Configuration);
                    if (balance != null)
                    {
                        ShowAlertDialog(StringExtenstions.Translate("TestCashMachine"), StringExtenstions.Translate("ConnectionSuccessful"));
                    }
                    else
                    {
                        ShowAlertDialog(StringExtenstions.Translate("TestCashMachine"), "Test Cash Machine Failed");
                    }
                }
                // TIGER STANDALONE CASH BOX CONFIG CHECK
                else if (this.Configuration.vendor_id == "tigerstandalone")
                {
                    // The report is built only when both the envelope and its data are present.
                    // The total sums amount × value, and a type exactly equal to "Coin" is
                    // labelled as a coin while every other type is labelled as a bank note.
                    var inventoryEnvelope = await Utility.Instance.CashBox_GetBalance_tigerstandalone(this.Configuration);
                    
                    if (inventoryEnvelope != null && inventoryEnvelope.data != null)
                    {
                        double totalAmount = 0;
                        foreach (var item in inventoryEnvelope.data)
                        {
                            totalAmount += item.amount * item.value;
                        }

                        var detailsList = string.Join("\n", inventoryEnvelope.data
                            .Select(d => $"{d.value} x {d.amount} {(d.type == "Coin" ? StringExtenstions.Translate("Coin") : StringExtenstions.Translate("BankNote"))}"));

                        ShowAlertDialog(StringExtenstions.Translate("TestCashMachine"), $"Success\nTotal: {totalAmount}\n{detailsList}");
                    }
                    else
                    {
                        // When the envelope exists, its own non-blank message is shown in place of
                        // the generic failure text.
                        var errorMessage = inventoryEnvelope == null || string.IsNullOrWhiteSpace(inventoryEnvelope.message)
                            ? "Test Cash Machine Failed"
                            : inventoryEnvelope.message;
                        ShowAlertDialog(StringExtenstions.Translate("TestCashMachine"), errorMessage);
                    }
                }
                // CAULEY (GLORY) CASH BOX CONFIG CHECK
                else if (this.Configuration.vendor_id == "cauley")
                {
                    // Asks for the machine status first. A missing envelope or missing data ends
                    // the test there, and the alert shows the envelope's error message when one is
                    // present.
                    MachineStatusEnvelope_cauley statusEnvelope = await Utility.Instance.CashBox_GetMachineStatus_cauley(this.Configuration);
                    if (statusEnvelope == null || statusEnvelope.data == null)
                    {
                        string err = statusEnvelope != null && statusEnvelope.error != null && !string.IsNullOrWhiteSpace(statusEnvelope.error.message)
                            ? statusEnvelope.error.message
                            : "Test Cash Machine Failed";
                        ShowAlertDialog(StringExtenstions.Translate("TestCashMachine"), err);
                    }
                    else
                    {
                        var lines = new System.Collections.Generic.List<string>();
                        lines.Add(StringExtenstions.Translate("ConnectionSuccessful") ?? "");
                        lines.Add("Status: " + statusEnvelope.data.status);
                        lines.Add("Machine: " + statusEnvelope.data.machineId + " (" + statusEnvelope.data.model + ")");

                        // Inventory is fetched only after the status call succeeds. If this second
                        // call fails, the alert still reports success with just the status and
                        // machine lines.
                        var invEnv = await Utility.Instance.CashBox_GetBalance_cauley(this.Configuration);
                        if (invEnv != null && invEnv.data != null)
                        {
                            var inv = invEnv.data;
                            // A missing total or recycle section is shown as 0 and does not throw.
                            // Only the recycle section's items are listed line by line.
                            lines.Add(string.Format("Total: {0} {1}", inv.total == null ? 0 : inv.total.amount, inv.currency));
                            lines.Add(string.Format("Changeable: {0}", inv.recycle == null ? 0 : inv.recycle.amount));
                            if (inv.recycle != null && inv.recycle.items != null)
                            {
                                foreach (var it in inv.recycle.items)
                                {
                                    lines.Add(string.Format("{0} x {1}", it.value, it.qty));
                                }
                            }
                            if (inv.recycle != null && !string.IsNullOrWhiteSpace(inv.recycle.message))
                            {
                                lines.Add(inv.recycle.message);
                            }
                            if (inv.cassette != null && !string.IsNullOrWhiteSpace(inv.cassette.message))
                            {
                                lines.Add(inv.cassette.message);
                            }
                        }

                        ShowAlertDialog(StringExtenstions.Translate("TestCashMachine"), string.Join("\n", lines));
                    }
                }
                // EASY PRINT CASH BOX CONFIG CHECK
                else if (this.Configuration.vendor_id == "easyprint")
                {
                    // This branch makes no network call here. It opens CashCountDialogView with
                    // the machine model and vendor, and the dialog's result is ignored.
                    DialogParameters param = new DialogParameters();
                    param.Add("title", StringExtenstions.Translate("CashCountingMachine") ?? "");
                    param.Add("machine_model", Configuration.machine_model);
                    param.Add("vendor_id", Configuration.vendor_id);

                    _dialogService.ShowDialogSafe("CashCountDialogView", param, (r) => { });
                }
                else
                {
                    ShowAlertDialog(StringExtenstions.Translate("TestCashMachine"), "Unknown Machine");
                }
            }
            catch{
                ShowAlertDialog(StringExtenstions.Translate("TestCashMachine"), "Test Cash Machine Failed");
            }
        }

        /// <summary>
        /// Type 0 maps to the bill unit, and every other value, including negative or unknown
        /// types, maps to the coin unit.
        /// </summary>
        private string GetDenomiationUnitName(int type)
        {
            if (type == 0)
            {
                return StringExtenstions.Translate("DenominationUnitBill");
            }
            else
            {
                return StringExtenstions.Translate("DenominationUnitCoin");
            }
        }

        /// <summary>
        /// Switches to the editing state by selecting the "default" template. Through the
        /// SelectedConfigurationFile setter this replaces WebHookJSONConfig with that template's
        /// text. It needs ConfigurationFiles to be filled, which LoadConfigurationFiles does when
        /// the dialog opens.
        /// </summary>
        private void OnEdit()
        {
            // Load default configuration
            SelectedConfigurationFile = ConfigurationFiles.FirstOrDefault(f => f.FileName == "default");
            IsConfigured = false;
        }

        /// <summary>
        /// Returns a new dictionary holding only a JSON Content-Type entry on each call.
        /// </summary>
        private Dictionary<string, string> InitialHttpHeader()
        {
            Dictionary<string, string> Headers = new Dictionary<string, string>()
            {
                { "Content-Type", "application/json" },
            };
            return Headers;
        }

        /// <summary>
        /// Throws away unsaved edits by restoring the stored JSON. Any stored value, even an empty
        /// string, returns to the configured state. Only a null value closes the dialog.
        /// Configuration is not parsed again here.
        /// </summary>
        private void OnCancelSave()
        {
            WebHookJSONConfig = Utility.Instance.SolveNorettings.WebHookJSONConfig;
            if (WebHookJSONConfig != null)
            {
                IsConfigured = true;
            }
            else
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
        }

        /// <summary>
        /// Serializes the current Configuration object and writes it straight to the database. It
        /// skips the package check and JSON validation that OnSave applies, and it does not refresh
        /// ConfigurationSummary.
        /// </summary>
        private async void OnTogglePayWithMachineOnly()
        {
            try
            {
                // Update the configuration first
                WebHookJSONConfig = JsonConvert.SerializeObject(Configuration, Newtonsoft.Json.Formatting.Indented);
                
                // Save to database immediately
                Utility.Instance.SolveNorettings.WebHookJSONConfig = WebHookJSONConfig;
                // Because this await is inside the try, database failures are logged and reported
                // in an alert.
                await DatabaseServices.SQLiteHelper.Instance.Update(Utility.Instance.SolveNorettings);
                
                // Update UI to reflect changes
                RaisePropertyChanged(nameof(Configuration));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating pay_with_machine_only");
                ShowAlertDialog("Error", "Failed to update configuration");
            }
        }

        /// <summary>
        /// Unlike the pay-with-machine-only toggle, this one saves through OnSave, so the package
        /// check applies and Configuration is rebuilt from the saved JSON. OnSave is async void, so
        /// failures after its first await are not caught by this try.
        /// </summary>
        private void OnToggleAllowPaymentOnlyWebhookSuccess()
        {
            try
            {
                // Update the configuration first
                WebHookJSONConfig = JsonConvert.SerializeObject(Configuration, Newtonsoft.Json.Formatting.Indented);
                
                // Call OnSave method to save properly
                OnSave();
                
                // Update UI to reflect changes
                RaisePropertyChanged(nameof(Configuration));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating allow_payment_only_webhook_success");
                ShowAlertDialog("Error", "Failed to update configuration");
            }
        }

        /// <summary>
        /// Posts a fixed test order of amount 10 with a random 10-character id. It returns the
        /// parsed response, or null on any exception, including a timeout or a body that cannot be
        /// read.
        /// </summary>
        public async Task<PaymentWebhookCreateResponse_tiger> TestCreateOrder_tiger()
        {
            try
            {
                Dictionary<string, string> headers = InitialHttpHeader();
                string orderId = Nanoid.Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 10);
                string posNo = "oblarex";
                using (HttpClient client = new HttpClient(Utility.Instance.GetSelfSignClientHandler()))
                {
                    // Configuration.timeout is read as seconds. Each configured header is added to
                    // every request this client sends.
                    client.Timeout = TimeSpan.FromSeconds(Configuration.timeout);
                    foreach (Header header in Configuration.header)
                    {
                        client.DefaultRequestHeaders.Add(header.key, header.value);
                    }

                    // The timestamp uses the round-trip "o" format in UTC.
                    var request = new
                    {
                        customer_name = "",
                        comment = "TestLink",
                        device_num = 1,
                        generate_type = "new",
                        order_id = orderId,
                        pos_no = posNo,
                        shop_name = "oblarex",
                        target_amount = 10,
                        target_amount_type = 0,
                        total_amount = 10,
                        timestamp = DateTime.UtcNow.ToString("o")
                    };
                    // Host and path are joined by plain string concatenation with no separator
                    // added, so the slash between them has to come from the configuration.
                    string url = Configuration.host + Configuration.post_order_path;

                    // Any HTTP status is read as the response type. Only an exception, not an
                    // error status, makes the method return null.
                    using (HttpResponseMessage response = await client.PostAsJsonAsync(url, request))
                    using (HttpContent content = response.Content)
                    {
                        return await content.ReadAsAsync<PaymentWebhookCreateResponse_tiger>();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs from the constructor and after every successful save. A blank stored value leaves
        /// Configuration and IsConfigured unchanged. A value that cannot be deserialized, or that
        /// deserializes to null so that the summary line throws, sets IsConfigured to false.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                // PackageBalance is captured here and used by OnSave's package check, so it
                // reflects Utility's value at construction or at the last successful save.
                PackageBalance = Utility.Instance.PackageBalance;
                WebHookJSONConfig = Utility.Instance.SolveNorettings.WebHookJSONConfig;
                if (!string.IsNullOrWhiteSpace(WebHookJSONConfig))
                {
                    Configuration = JsonConvert.DeserializeObject<CashMachineConfiguration>(WebHookJSONConfig);
                    IsConfigured = true;
                    ConfigurationSummary = $"Version: {Configuration.version}\nVendor: {Configuration.vendor_id}\nHost: {Configuration.host}\nMachine: {Configuration.machine_model}\n";
                }
            }
            catch (Exception)
            {
                IsConfigured = false;
            }
        }

        /// <summary>
        /// Runs only after the user confirms. It clears the stored JSON, persists the empty
        /// settings and returns to the editing state. Configuration keeps its last object until a
        /// later load replaces it.
        /// </summary>
        private void OnRevoke()
        {
            Utility.Instance.ShowConfirmDialog("", StringExtenstions.Translate("ResetWebHookConfirmationDialog"), StringExtenstions.Translate("Yes"), StringExtenstions.Translate("No"), WEB_HOOK_SETTINGS_DIALOG_HOST, async (result) =>
            {
                if (result)
                {
                    WebHookJSONConfig = null;
                    Utility.Instance.SolveNorettings.WebHookJSONConfig = WebHookJSONConfig;
                    await DatabaseServices.SQLiteHelper.Instance.Update(Utility.Instance.SolveNorettings);
                    IsConfigured = false;
                }
            });
        }

        /// <summary>
        /// Saving follows this order: blank text closes the dialog, then the package check, then
        /// the JSON syntax check, then persisting and reloading. Nothing is written unless all the
        /// checks pass.
        /// </summary>
        private async void OnSave()
        {
            if (WebHookJSONConfig == null || WebHookJSONConfig.Trim() == "")
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
            else
            {
                // Saving is blocked only when the package enables neither cash machines nor EDC.
                // The user is then offered an upgrade page, and the JSON stays unsaved.
                if (!PackageBalance.package_info.cash_machine_enable && !PackageBalance.package_info.edc_enable)
                {
                    await Utility.Instance.ShowLimitPackageDialogAsync(StringExtenstions.Translate("DialogPleaseUpdatePackageEDC") ?? "", StringExtenstions.Translate("UpgradePackage") ?? "", WEB_HOOK_SETTINGS_DIALOG_HOST, (result) =>
                    {
                        if (result)
                        {
                            Utility.OpenUrl("https://go.oblarex.example/core/package");
                        }
                    });
                }
                else
                {
                    // Only JSON syntax is checked here. Text that parses but does not map onto
                    // CashMachineConfiguration is still stored, and the LoadConfiguration call
                    // that follows sets IsConfigured to false.
                    if (IsValidJson(WebHookJSONConfig))
                    {
                        Utility.Instance.SolveNorettings.WebHookJSONConfig = WebHookJSONConfig;
                        await DatabaseServices.SQLiteHelper.Instance.Update(Utility.Instance.SolveNorettings);
                        LoadConfiguration();
                    }
                    else
                    {
                        ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "Invalid JSON, please contact LINE @OBLAREX");
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for null or whitespace and for any text JToken.Parse rejects, for example
        /// "{". Any JSON value is accepted, including "[]" or a bare number.
        /// </summary>
        private bool IsValidJson(string jsonString)
        {
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                return false;
            }

            try
            {
                JToken.Parse(jsonString);
                return true;
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return false;
            }
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Wraps the shared alert so that failures when showing it are swallowed. Because it is
        /// async void, callers continue without waiting for the alert to close.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "" , WEB_HOOK_SETTINGS_DIALOG_HOST);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Sends an App Center event under the CashMachineSettingView name, with the given action
        /// as the EventAction property.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("CashMachineSettingView", new Dictionary<string, string> { { "EventAction", eventAction } });
        }

        /// <summary>
        /// Sends the same event name with the fixed action "Navigate". It is called each time the
        /// dialog opens.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("CashMachineSettingView", new Dictionary<string, string> { { "EventAction", "Navigate" } });
        }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        /// <summary>
        /// Sets the title, fills the template list and records the navigation. Any failure among
        /// these is shown as an alert with the exception message after a 300 ms wait.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");

            try
            {
                Title = StringExtenstions.Translate("DialogTitleWebHook") + " v" + Utility.Instance.Version;

                // Load configuration files
                LoadConfigurationFiles();

                SendTrackNavigateAnlytics();
            }
            catch(Exception e)
            {
                await Task.Delay(300);
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message);
            }
        }

        /// <summary>
        /// Each call replaces ConfigurationFiles with a new collection of seven template entries in
        /// a fixed order, with "default" first. OnEdit looks that entry up by name.
        /// </summary>
        private void LoadConfigurationFiles()
        {
            try
            {
                ConfigurationFiles = new ObservableCollection<ConfigurationFileItem>();

                // Define file templates with more descriptive names
                var templates = new[]
                {
                    "default",
                    "creatus",
                    "easyprint",
                    "tiger",
                    "tigerstandalone",
                    "cauley",
                    "generic"
                };

                foreach (var template in templates)
                {
                    string displayName = GetDisplayName(template);
                    ConfigurationFiles.Add(new ConfigurationFileItem
                    {
                        FileName = template,
                        DisplayName = displayName,
                        FilePath = $"CashMachineConfig/{template}.json"
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading configuration files");
            }
        }

        /// <summary>
        /// The match ignores case because of ToLower. Names with no case, such as "generic", fall
        /// through to upper case, so "generic" is shown as "GENERIC".
        /// </summary>
        private string GetDisplayName(string fileName)
        {
            switch (fileName.ToLower())
            {
                case "default":
                    return "Select templates";
                case "creatus":
                    return "Creatus CI-10";
                case "tiger":
                    return "Tiger TR-10";
                case "tigerstandalone":
                    return "Tiger StandAlone";
                case "cauley":
                    return "Cauley (Glory)";
                case "easyprint":
                    return "EasyPrint BC-501 Pro";
                default:
                    return fileName.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Reads the template with the given name and puts its text into WebHookJSONConfig. If
        /// nothing is read, the editor text stays as it was.
        /// </summary>
        private void LoadConfigurationFromFile(string fileName)
        {
            try
            {
                string jsonContent = null;

                // Try to load from embedded resource first
                try
                {
                    // Reads the template from the application's packed resources first.
                    var resourceUri = new Uri($"pack://application:,,,/OBLAREX;component/CashMachineConfig/{fileName}.json");
                    var streamInfo = System.Windows.Application.GetResourceStream(resourceUri);
                    
                    if (streamInfo != null)
                    {
                        using (var stream = streamInfo.Stream)
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            jsonContent = reader.ReadToEnd();
                        }
                    }
                }
                catch
                {
                    // If embedded resource fails, try file system
                    var filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CashMachineConfig", $"{fileName}.json");
                    // The file under the base directory is tried only when the resource lookup
                    // throws. If the lookup returns no stream, jsonContent stays null and the file
                    // is not read.
                    if (System.IO.File.Exists(filePath))
                    {
                        jsonContent = System.IO.File.ReadAllText(filePath);
                    }
                }

                // An empty file counts the same as a missing one and leaves the current editor
                // text in place.
                if (!string.IsNullOrEmpty(jsonContent))
                {
                    // Update the WebHookJSONConfig property directly
                    // The view will handle loading the configuration
                    WebHookJSONConfig = jsonContent;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error loading configuration file: {fileName}");
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "Failed to load configuration: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// One entry in the template picker. FileName is the key that LoadConfigurationFromFile and
    /// OnEdit use, and DisplayName is the label built by GetDisplayName.
    /// </summary>
    public class ConfigurationFileItem
    {
        public string FileName { get; set; }
        public string DisplayName { get; set; }
        public string FilePath { get; set; }
    }
}
