/*
 * Runs a Prism dialog that records cash put into or taken out of the register, then opens the
 * physical cash drawer. OnDialogOpened takes the staff, the shop setting and the notification flag
 * from the dialog parameters. It then resets the form, picks the enabled default printer and reads
 * the cash-machine configuration. The numpad and the keyboard edit Cash, and the submit command is
 * enabled only while Cash parses to a non-negative amount and Note is not blank. Submitting opens
 * the drawer through a USB printer, a network printer or a serial port, shows a toast, uploads a
 * history record in the background, optionally sends a notification, and closes the dialog with
 * OK.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.DatabaseServices;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using solbeto.Extensions;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;
using Application = System.Windows.Application;
using Serilog;
using Log = Serilog.Log;
using System.Reflection;
using Serilog.Core;

namespace solbeto.ViewModels
{
    public class CashDrawerViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Name of the dialog host that every alert raised by this class is shown in, so the alerts
        /// appear over this dialog rather than the main window.
        /// </summary>
        private const string CASH_DRAWER_DIALOG_HOST = "CashDrawerDialogHost";

        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        private readonly RealmManager _realmManager;

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// The null-coalescing fallback keeps the bound title non-null if the translation lookup
        /// returns null.
        /// </summary>
        private string _title = "TitleOpenCashDrawer".Translate() ?? "";
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private bool _isLoading = false;
        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// Built in a field initializer, so Application.Current.MainWindow must already exist when
        /// the view model is constructed. Toasts sit at the bottom-left corner with a 10 by 10
        /// offset, last 3 seconds, and at most five show at once. They are marshalled through the
        /// application dispatcher.
        /// </summary>
        SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                Application.Current.MainWindow,
                Corner.BottomLeft,
                10,
                10);
            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                TimeSpan.FromSeconds(3),
                MaximumNotificationCount.FromCount(5));

            cfg.Dispatcher = Application.Current.Dispatcher;
        });

        public string LineNotifyToken { get; set; }
        /// <summary>
        /// Read from the dialog parameters. When true, a successful submit also sends a
        /// notification with the type, amount, note and staff name.
        /// </summary>
        public bool isNotifyLineWhenOpenCashDrawer { get; set; }
        /// <summary>
        /// "1" means insert money and any other numeric string means take out. Both
        /// OnChangeTypeCashDrawer and the submit call int.Parse on it, so it must stay a number.
        /// </summary>
        private string _cashDrawerTypeValue;
        public string CashDrawerTypeValue
        {
            get => _cashDrawerTypeValue;
            set => SetProperty(ref _cashDrawerTypeValue, value);
        }

        private string _cashDrawerTypeName;
        public string CashDrawerTypeName
        {
            get => _cashDrawerTypeName;
            set => SetProperty(ref _cashDrawerTypeName, value);
        }

        /// <summary>
        /// Kept as text so the numpad can build it key by key. CashAmountInput parses it for both
        /// validation and submit.
        /// </summary>
        private string _cash;
        public string Cash
        {
            get => _cash;
            set => SetProperty(ref _cash, value);
        }

        private string _note;
        public string Note
        {
            get => _note;
            set => SetProperty(ref _note, value);
        }

        /// <summary>
        /// Serialized to JSON into each history record and used to build the staff name in the
        /// notification.
        /// </summary>
        private Staff _staffData;
        public Staff StaffData
        {
            get => _staffData;
            set => SetProperty(ref _staffData, value);
        }

        /// <summary>
        /// Supplies CashDrawerType, the COM port and the custom drawer command that the submit uses
        /// to choose how the drawer is opened.
        /// </summary>
        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }

        /// <summary>
        /// Either the enabled default printer or an empty Printer, so the member reads in the
        /// submit never meet a null reference.
        /// </summary>
        private Printer _selectedPrinter;
        public Printer SelectedPrinter
        {
            get => _selectedPrinter;
            set => SetProperty(ref _selectedPrinter, value);
        }

        /// <summary>
        /// Set only when the webhook JSON config is non-blank. Otherwise it keeps its previous
        /// value, which starts as null, and OnTestCashMachine reports a null configuration.
        /// </summary>
        private CashMachineConfiguration _configuration { get; set; }

        private bool _isEnableCashMachine;
        public bool IsEnableCashMachine
        {
            get => _isEnableCashMachine;
            set => SetProperty(ref _isEnableCashMachine, value);
        }

        private Shop _shopSetting;
        public Shop ShopSetting
        {
            get => _shopSetting;
            set => SetProperty(ref _shopSetting, value);
        }

        /// <summary>
        /// Re-entry guard: the submit sets it before any await and clears it in finally. A second
        /// click or Enter while the first submit is still awaiting therefore returns at once.
        /// </summary>
        public bool _isActionPerformed { get; set; }

        public CashDrawerViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
            _realmManager = new RealmManager();
            string logDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\OBLAREX\Logs";
            // Writes a daily rolling log.txt under LocalApplicationData\OBLAREX\Logs, capped at 1
            // GiB (1073741824 bytes) per file and keeping 14 files. The file is opened shared so
            // other loggers can write to it too.
            _log = new LoggerConfiguration().WriteTo.File(path: System.IO.Path.Combine(logDirectory, @"log.txt"), fileSizeLimitBytes: 1073741824, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14, shared: true, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}").CreateLogger();
        }
        private Logger _log;
        /// <summary>
        /// Appends the current staff info to each message and swallows any logging exception, so a
        /// logging failure never stops a drawer action.
        /// </summary>
        private void WriteLogInfomationFile(string content)
        {
            try
            {
                string message = content + "  |  Staff: " + Utility.Instance.StaffInfo + "\n";
                _log.Information(message);
            }
            catch (Exception ex)
            {
            }
        }

        #region Command
        /// <summary>
        /// Each command is created lazily on first access and then cached in its backing field.
        /// </summary>
        public DelegateCommand<string> ChangeTypeCashDrawerCommand => _changeTypeCashDrawerCommand ?? (_changeTypeCashDrawerCommand = new DelegateCommand<string>(OnChangeTypeCashDrawer));
        private DelegateCommand<string> _changeTypeCashDrawerCommand;

        public DelegateCommand TestCashMachineConnectionCommand => _testCashMachineConnectionCommand ?? (_testCashMachineConnectionCommand = new DelegateCommand(OnTestCashMachine));
        private DelegateCommand _testCashMachineConnectionCommand;

        /// <summary>
        /// Because it observes Cash and Note, its CanExecute is re-evaluated on every change to
        /// either property, so the button enables as soon as both are valid.
        /// </summary>
        public DelegateCommand SubmitAndOpenCashDrawerCommand =>
            _submitAndOpenCashDrawerCommand ?? (_submitAndOpenCashDrawerCommand = new DelegateCommand(OnSubmitAndOpenCashDrawerCommand, OnCanExcute)
            .ObservesProperty(() => Cash).ObservesProperty(() => Note));
        private DelegateCommand _submitAndOpenCashDrawerCommand;

        /// <summary>
        /// Cleared at the start of every submit, which blocks numpad input, and set back to true
        /// only in OnDialogOpened.
        /// </summary>
        private bool _isCanEdit = true;
        public bool isCanEdit
        {
            get { return _isCanEdit; }
            set { SetProperty(ref _isCanEdit, value); }
        }

        public DelegateCommand<string> ClickNumpadCommand =>
         _clickNumpadCommand ?? (_clickNumpadCommand = new DelegateCommand<string>(OnClickNumpad));
        private DelegateCommand<string> _clickNumpadCommand;

        public DelegateCommand RemoveNumpadCommand =>
         _removeNumpadCommand ?? (_removeNumpadCommand = new DelegateCommand(() => { OnClickNumpad("Back"); }));
        private DelegateCommand _removeNumpadCommand;

        public DelegateCommand<KeyEventArgs> KeyDownEventCommand =>
        _keyDownEventCommand ?? (_keyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler));
        private DelegateCommand<KeyEventArgs> _keyDownEventCommand;

        /// <summary>
        /// The Enter key goes around the command's CanExecute, so the handler checks OnCanExcute
        /// itself before submitting.
        /// </summary>
        private void KeyDownEventHandler(KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (OnCanExcute())
                {
                    OnSubmitAndOpenCashDrawerCommand();
                }
            }
        }
        #endregion

        /// <summary>
        /// เช็คว่าสามารถกดปุ่มบันทึกและเปิดลิ้นชักได้หรือไม่
        /// </summary>
        private bool OnCanExcute()
        {
            // For example, if Cash parses to 150.50 and Note is "float", this returns true. A
            // parse failure, a negative amount or a blank Note returns false.
            return CashAmountInput.TryParse(Cash, out decimal amount)
                && amount >= decimal.Zero
                && !string.IsNullOrWhiteSpace(Note);
        }

        /// <summary>
        /// ฟังก์ชันกดปุ่ม Numpad
        /// </summary>
        private void OnClickNumpad(string key)
        {
            if (isCanEdit == false) return;
            // TryApply works out the next text from the current text and the key. When it returns
            // false, Cash is left unchanged.
            if (CashAmountInput.TryApply(Cash, key, out string nextCash))
            {
                Cash = nextCash;
            }
        }

        /// <summary>
        /// โหลดข้อมูล
        /// </summary>
        private async void LoadData()
        {
            try
            {
                // Every open starts as an insert with empty cash and note. Because this method is
                // async void and is not awaited, LoadConfiguration runs while the shop and printer
                // loads are still pending.
                CashDrawerTypeValue = "1";
                CashDrawerTypeName = "InsertMoney".Translate() ?? "";
                Cash = "";
                Note = "";

                SolveNorettings = Utility.Instance.SolveNorettings;

                //ดึงการตั้งค่าร้านค้า
                if (ShopSetting == null)
                    ShopSetting = await _repository.LoadShopAsync();

                //Get printer by default.
                List<Printer> printers = await SQLiteHelper.Instance.GetPrinterAllAsync();
                // Takes the first printer that is both enabled and marked as default. When there
                // is none, an empty Printer is used instead.
                Printer itemFounded = printers.Where(item => item.isEnablePrinter == true && item.isDefault == true).FirstOrDefault();
                SelectedPrinter = itemFounded ?? new Printer();
            }
            catch (Exception ex)
            {
                await Task.Delay(300);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", CASH_DRAWER_DIALOG_HOST);
            }
        }

        private void LoadConfiguration()
        {
            try
            {
                // The configuration is read only when the webhook JSON is non-blank. Any exception
                // while reading it is treated as having no cash machine.
                if (!string.IsNullOrWhiteSpace(Utility.Instance.SolveNorettings.WebHookJSONConfig))
                {
                    _configuration = Utility.Instance.GetCashMachineConfiguration();
                    IsEnableCashMachine = Utility.Instance.isCashRecyclingMachineVendor(_configuration.vendor_id);
                }
                else
                {
                    IsEnableCashMachine = false;
                }
            }
            catch (Exception)
            {
                IsEnableCashMachine = false;
            }
        }

        /// <summary>
        /// เลือกประเภทการนำเงินเข้า(1) หรือ นำเงินออก (ค่าอื่น)
        /// </summary>
        private void OnChangeTypeCashDrawer(string type)
        {
            CashDrawerTypeValue = type;
            // "1" selects InsertMoney and any other number selects TakeOutMoney. A non-numeric
            // type throws from int.Parse. The analytics event carries the translated name.
            CashDrawerTypeName = int.Parse(type) == 1 ? "InsertMoney".Translate() ?? "" : "TakeOutMoney".Translate() ?? "";
            //Send Track Analytics.
            SendTrackAnlytics("CashDrawerType " + CashDrawerTypeName);
        }

        #region ACTION
        /// <summary>
        /// Test connection to the cash machine
        /// </summary>
        private async void OnTestCashMachine()
        {
            try
            {
                if (_configuration == null)
                {
                    await Utility.Instance.ShowAlertDialogAsync("Test Cash Machine", "Configuration is null", "", CASH_DRAWER_DIALOG_HOST);
                }
                else
                {
                    string machineModel = _configuration.machine_model ?? "unknown model";

                    bool isCompleted = false;
                    // Each vendor has its own success test. creatuscashbox needs success true,
                    // tigercashbox needs any non-null response, and tigerstandalone and cauley
                    // need non-null data. An unrecognized vendor_id leaves isCompleted false, so
                    // it is reported as a failure.
                    if (_configuration.vendor_id == "creatuscashbox")
                    {
                        PaymentWebhookGetBalanceResponse_creatus response = await Utility.Instance.CashBox_GetBalance_creatus(_configuration);
                        if (response != null && response.success == true)
                            isCompleted = true;
                    }
                    else if (_configuration.vendor_id == "tigercashbox")
                    {
                        PaymentWebhookCreateResponse_tiger response = await Utility.Instance.TestCreateOrder_tiger(_configuration);
                        if (response != null)
                            isCompleted = true;
                    }
                    else if (_configuration.vendor_id == "tigerstandalone")
                    {
                        CashInventoryEnvelope_tigerstandalone response = await Utility.Instance.CashBox_GetBalance_tigerstandalone(_configuration);
                        if (response != null && response.data != null)
                            isCompleted = true;
                    }
                    else if (_configuration.vendor_id == "cauley")
                    {
                        MachineStatusEnvelope_cauley response = await Utility.Instance.CashBox_GetMachineStatus_cauley(_configuration);
                        if (response != null && response.data != null)
                            isCompleted = true;
                    }

                    if (isCompleted == true)
                        await Utility.Instance.ShowAlertDialogAsync("TestCashMachine".Translate() + " (" + machineModel + ")", "ConnectionSuccessful".Translate(), "", CASH_DRAWER_DIALOG_HOST);
                    else
                        await Utility.Instance.ShowAlertDialogAsync("TestCashMachine".Translate() + " (" + machineModel + ")", "ErrorConnectionFailed".Translate(), "", CASH_DRAWER_DIALOG_HOST);
                }

            }
            catch
            {
                // An exception during any vendor call is shown as a connection failure, without
                // the model name in the title.
                await Utility.Instance.ShowAlertDialogAsync("TestCashMachine".Translate(), "ErrorConnectionFailed".Translate(), "", CASH_DRAWER_DIALOG_HOST);
            }

        }

        /// <summary>
        /// Open Cash Drawer And Save Data
        /// </summary>
        private async void OnSubmitAndOpenCashDrawerCommand()
        {
            // Editing is locked before the guard check, so even a rejected repeated call leaves
            // the numpad disabled.
            isCanEdit = false;
            //Validation
            if (_isActionPerformed) return;
            _isActionPerformed = true;
            try
            {
                WriteLogInfomationFile("Open Cash Drawer => Cash: " +Cash + ", Note: "+Note);
                // Parsed again here. A failure throws into the outer catch, which shows the
                // message while the dialog stays open.
                if (!CashAmountInput.TryParse(Cash, out decimal parsedCash))
                    throw new FormatException("Invalid cash amount");

                string dateTimeString = Utility.Instance.GetDateTimeCurrent();
                // Status copies the type value (1 for insert, any other value for take out), and
                // the decimal cash is converted to double for storage.
                CashDrawerHistory cashDrawerHistory = new CashDrawerHistory()
                {
                    timestamp = dateTimeString,
                    staff = JsonConvert.SerializeObject(StaffData),
                    status = int.Parse(CashDrawerTypeValue),
                    cash = (double)parsedCash,
                    note = Note
                };

                // Any exception in this block hides the loading state and is passed to the outer
                // catch. The dialog then stays open, and neither the toast nor the history upload happens.
                try
                {
                    ShowLoading();
                    var printerInterface = SelectedPrinter.PrinterInterface;
                    var printerName = SelectedPrinter.PrinterName;
                    var ipAddress = SelectedPrinter.IpAddress;
                    // The port is parsed only for IP printers. A non-numeric Port throws here,
                    // hides the loading state and ends in the outer catch.
                    var port = printerInterface == (int)Model.Enum.PrinterInterface.IP ? int.Parse(SelectedPrinter.Port) : 0;
                    var portType = SolveNorettings.CashDrawerType;
                    var selectedComport = SolveNorettings.PortCOMCashDrawer;

                    // In "Printer" mode, a USB printer is driven by name with the optional custom
                    // command, and an IP printer is driven on a worker thread through
                    // ConnectCallback. If neither branch matches, no command is sent and execution
                    // continues to the toast.
                    if (portType.Equals("Printer"))
                    {
                        if (printerInterface == (int)Model.Enum.PrinterInterface.USB && !string.IsNullOrWhiteSpace(printerName))
                            RawPrinterHelper.OpenCashDrawerUSB(printerName, SolveNorettings.CustomCommandOpenCashDrawer);
                        else if (printerInterface == (int)Model.Enum.PrinterInterface.IP && !string.IsNullOrWhiteSpace(ipAddress))
                            await Task.Run(() => RawPrinterHelper.OpenCashDrawerNetwork(ipAddress, port, ConnectCallback));
                    }
                    else
                    {
                        // Any drawer type other than "Printer" opens the drawer through the
                        // configured COM port.
                        RawPrinterHelper.OpenCashDrawerSerialPort(selectedComport);
                    }

                    HideLoading();
                    notifier.ShowSuccess("เปิดลิ้นชักสำเร็จ");

                    //Run send cash drawer history to server.
                    Task.Run(async () =>
                    {
                        // The upload is not awaited, so the dialog closes without waiting for it.
                        // A response whose success is not 1, or any exception, stores the record
                        // locally through RealmManager.
                        try
                        {
                            InfoResponseList<CashDrawerHistoryForServer> infoResponse = await _repository.SendCashDrawerHistoryAsync(cashDrawerHistory);
                            if (infoResponse.success != 1) { await Task.Run(() => _realmManager.AddCashDrawerHistory(cashDrawerHistory)); }
                        }
                        catch (Exception ex)
                        {
                            await Task.Run(() => _realmManager.AddCashDrawerHistory(cashDrawerHistory));
                        }
                    });
                }
                catch (Exception ex)
                {
                    HideLoading();
                    throw;
                }

                // The notification is sent only when the flag is on and the shop's notification
                // name, token and name are all present.
                if (isNotifyLineWhenOpenCashDrawer && ShopSetting != null && ShopSetting.notification_name != null && ShopSetting.notification_token != null && ShopSetting.name != null)
                {
                    var fullName = ShopHelper.Instance.GetFullNameStaffOnReceipt(StaffData);
                    // The amount is formatted with the currency symbol from Double.Parse(Cash),
                    // which is separate from the decimal used for the history record.
                    Utility.Instance.SendNotify(
                        ShopSetting.notification_name,
                        $"มีการขอเปิดลิ้นชักโดยตรง เพื่อ{CashDrawerTypeName} {Utility.Instance.DisplayCurrencyType(Double.Parse(Cash), DisplayCurrencyType.symbol)}\nหมายเหตุ: {Note}\nพนักงาน: {fullName}",
                        ShopSetting.notification_token,
                        ShopSetting.name);
                }

                // Closes with OK after a drawer attempt that raised no exception.
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                //Send Track Analytics.
                SendTrackAnlytics("OpenCashDrawer " + CashDrawerTypeName);
            }
            catch (Exception ex)
            {
                // Not awaited. The dialog stays open with the current input so the user can try
                // again.
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", CASH_DRAWER_DIALOG_HOST);
            }
            finally
            {
                // Runs on every path after the guard was taken, so a later submit is possible even
                // after a failure.
                _isActionPerformed = false;
            }

        }

        /// <summary>
        /// Callback used by the network drawer command. It signals connectDone before finishing the
        /// connection on the socket passed as AsyncState, then sends the command bytes and
        /// disconnects. A failure here only shows a connection-failed alert and does not reach the
        /// submit's catch, so the success toast and the close still happen.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar, Byte[] bytesValue, string host, ManualResetEvent connectDone)
        {
            try
            {
                connectDone.Set();
                Socket client = (Socket)ar.AsyncState;
                client.EndConnect(ar);

                RawPrinterHelper.Send(client, bytesValue);

                RawPrinterHelper.DisconnectClient(client);
            }
            catch (Exception ex)
            {
                Utility.Instance.ShowAlertDialogWithForegroundAsync("ไม่สามารถเชื่อมต่อลิ้นชักได้", "", "", CASH_DRAWER_DIALOG_HOST);
            }
        }

        private void ShowLoading()
        {
            isLoading = true;
        }
        private void HideLoading()
        {
            isLoading = false;
        }
        #endregion
        #region Track Analytics 
        /// <summary>
        /// Send track event what user action with view and navigate.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            // Send Track Event.
            Analytics.TrackEvent("CashDrawerView", new Dictionary<string, string> {
                { "EventAction", eventAction }
            });
        }

        /// <summary>
        /// Send track event what user navigate to this view.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            // Send Track Event.
            Analytics.TrackEvent("CashDrawerView", new Dictionary<string, string> {
                { "EventAction", "Navigate" }
            });
        }

        #endregion
        #region Dialog
        /// <summary>
        /// The dialog can always be closed, even while a submit is in progress.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Parameters are read before LoadData, so a passed-in ShopSetting skips the repository
        /// load. A parameter that is missing leaves the previous value in place.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            //Consoles
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");

            // Re-enables the numpad that an earlier submit locked.
            isCanEdit = true;
            //get value from another view
            if (parameters.ContainsKey("Staff"))
            {
                StaffData = parameters.GetValue<Staff>("Staff");
            }
            if (parameters.ContainsKey("ShopSetting"))
            {
                ShopSetting = parameters.GetValue<Shop>("ShopSetting");
            }

            //Load Data
            LoadData();
            LoadConfiguration();
            if (parameters.ContainsKey("isNotifyLineWhenOpenCashDrawer"))
            {
                isNotifyLineWhenOpenCashDrawer = parameters.GetValue<bool>("isNotifyLineWhenOpenCashDrawer");
            }
            //Send Track Analytics.
            SendTrackNavigateAnlytics();
        }
        #endregion
    }
}
