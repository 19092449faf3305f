/*
 * A Prism dialog view model that closes a sales shift: the user enters the counted cash, the clock
 * schedule is marked off and sent to the repository, and a summary is loaded before the dialog
 * closes. OnDialogOpened must run first, because it loads the settings, the stored clock schedule,
 * the staff and permission parameters and the cash machine configuration that the commands rely
 * on. Cash can be typed on a numpad, counted per denomination, taken from a cash counting dialog
 * or fetched from a supported cash recycling machine. Every input path writes the same pair,
 * ValueNumpad and DisplayNumber, and submission parses ValueNumpad as the closing money.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Core;
using Serilog.Exceptions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements IDialogAware, so the dialog service drives its lifetime through OnDialogOpened,
    /// CanCloseDialog, OnDialogClosed and the RequestClose event.
    /// </summary>
    public class CloseTimeStampingViewModel : BindableBase, IDialogAware
    {
        #region close-timestamp-define
        /// <summary>
        /// Dialog host identifier passed to every alert raised from this view model, so the alerts
        /// appear inside this dialog.
        /// </summary>
        private const string CLOSE_TIME_STAMPING_DIALOG_HOST = "CloseTimeStampingDialogHost";

        #region register-services

        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;
        private readonly IShopsRepository _repository;
        private readonly RealmManager _realmManager;

        #region define-log

        /// <summary>
        /// Error logger built in the constructor; it is used only by the cash drawer failure path.
        /// </summary>
        private Logger _logError;

        #endregion

        #endregion

        private bool _isLoading;
        private string _title = "";
        private string _displayNumber;
        /// <summary>
        /// Raw numeric text being edited; "0" is the empty state that the numpad methods replace on
        /// the first digit.
        /// </summary>
        private string _valueNumpad = "0";
        /// <summary>
        /// Set to 3 while a balance request is running, 1 after a successful read and 2 on failure
        /// or for an unsupported vendor.
        /// </summary>
        private int _cashMachineStatus;
        private bool _isCashMachineEnabled;
        private double _totalBalanceCashMachine;
        private double _changeableCashMachine;
        private StringData _selectedCheckOption;
        private List<StringData> _checkOptions;
        private DelegateCommand _fetchCashMachineBalance;
        private CashMachineConfiguration _configuration;
        private bool _isShowDenomination;
        private ObservableCollection<Denomination> _denominationList;
        private DelegateCommand _openCashCounterCommand;
        private DelegateCommand _toggleShowingDenominationCommand;
        private DelegateCommand _toggleShowingBankNotesCommand;
        private DelegateCommand<Denomination> _selectedDenominationCommand;
        private bool _isClockIn;
        private int _roundClockIn;
        private ClockSchedule _clockSchedule;
        private List<Staff> _staffList;
        private Staff _staffData;
        private PermissionData _permission;
        private Shop _shopSetting;
        private SolveNorettings _solveNorettings;
        private bool _isSkipTimeStamping;
        private DelegateCommand<string> _clickNumpadCommand;
        private DelegateCommand<KeyEventArgs> _keyDownEventCommand;
        private DelegateCommand _removeNumpadCommand;
        private DelegateCommand _clearNumpadCommand;
        private DelegateCommand _openCashDrawerCommand;
        private DelegateCommand _submitTimeStampingCommand;
        private DelegateCommand _reloadDataCommand;
        private DelegateCommand _skipTimeStampingCommand;
        private SummaryClockSchedule _summaryClockSchedule;
        private string _actionType;

        /// <summary>
        /// Raised 500 ms after the dialog opens so the code-behind can refresh itself once the
        /// bindings are set.
        /// </summary>
        public event Action RequestCodeBehideToUpdate;

        /// <summary>
        /// Toasts appear at the bottom-left of the main window, 10 pixels from its edges; each
        /// lasts three seconds, and at most five are shown at once.
        /// </summary>
        private SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                System.Windows.Application.Current.MainWindow,
                Corner.BottomLeft,
                10,
                10);

            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                TimeSpan.FromSeconds(3),
                MaximumNotificationCount.FromCount(5));

            // Uses the application dispatcher so toasts raised after an await still reach the UI
            // thread.
            cfg.Dispatcher = System.Windows.Application.Current.Dispatcher;
        });

        #endregion


        #region binding-property
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string DisplayNumber
        {
            get => _displayNumber;
            set => SetProperty(ref _displayNumber, value);
        }

        public string ValueNumpad
        {
            get => _valueNumpad;
            set => SetProperty(ref _valueNumpad, value);
        }

        public int CashMachineStatus
        {
            get => _cashMachineStatus;
            set => SetProperty(ref _cashMachineStatus, value);
        }

        public bool isCashMachineEnabled
        {
            get => _isCashMachineEnabled;
            set => SetProperty(ref _isCashMachineEnabled, value);
        }

        public double TotalBalanceCashMachine
        {
            get => _totalBalanceCashMachine;
            set => SetProperty(ref _totalBalanceCashMachine, value);
        }

        public double ChangeableCashMachine
        {
            get => _changeableCashMachine;
            set => SetProperty(ref _changeableCashMachine, value);
        }

        public StringData SelectedCheckOption
        {
            get => _selectedCheckOption;
            set => SetProperty(ref _selectedCheckOption, value);
        }

        public List<StringData> CheckOptions
        {
            get => _checkOptions;
            set => SetProperty(ref _checkOptions, value);
        }

        /// <summary>
        /// Lazily creates the command on first access and reuses it after that; the other command
        /// properties follow the same pattern.
        /// </summary>
        public DelegateCommand FetchCashMachineBalance => _fetchCashMachineBalance ?? (_fetchCashMachineBalance = new DelegateCommand(OnFetchCashMachineBalance));

        public CashMachineConfiguration Configuration
        {
            get => _configuration;
            set => SetProperty(ref _configuration, value);
        }

        public bool isShowDenomination
        {
            get => _isShowDenomination;
            set => SetProperty(ref _isShowDenomination, value);
        }

        /// <summary>
        /// The same collection instance is kept for the dialog's whole life and is refilled in
        /// place, so the bindings to it are not lost.
        /// </summary>
        public ObservableCollection<Denomination> DenominationList
        {
            get => _denominationList;
            set => SetProperty(ref _denominationList, value);
        }

        public DelegateCommand OpenCashCounterCommand => _openCashCounterCommand ?? (_openCashCounterCommand = new DelegateCommand(OnOpenCashCounter));

        public DelegateCommand ToggleShowingDenominationCommand => _toggleShowingDenominationCommand ?? (_toggleShowingDenominationCommand = new DelegateCommand(OnToggleShowingDenomination));

        public DelegateCommand ToggleShowingBankNotesCommand => _toggleShowingBankNotesCommand ?? (_toggleShowingBankNotesCommand = new DelegateCommand(OnToggleShowingBankNotes));

        public DelegateCommand<Denomination> SelectedDenominationCommand => _selectedDenominationCommand ?? (_selectedDenominationCommand = new DelegateCommand<Denomination>(OnSelectedDenomination));

        public bool isClockIn
        {
            get => _isClockIn;
            set => SetProperty(ref _isClockIn, value);
        }

        public int RoundClockIn
        {
            get => _roundClockIn;
            set => SetProperty(ref _roundClockIn, value);
        }

        public ClockSchedule ClockSchedule
        {
            get => _clockSchedule;
            set => SetProperty(ref _clockSchedule, value);
        }

        public List<Staff> StaffList
        {
            get => _staffList;
            set => SetProperty(ref _staffList, value);
        }

        public Staff StaffData
        {
            get => _staffData;
            set => SetProperty(ref _staffData, value);
        }

        public PermissionData Permission
        {
            get => _permission;
            set => SetProperty(ref _permission, value);
        }

        public Shop ShopSetting
        {
            get => _shopSetting;
            set => SetProperty(ref _shopSetting, value);
        }

        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }

        public bool isSkipTimeStamping
        {
            get => _isSkipTimeStamping;
            set => SetProperty(ref _isSkipTimeStamping, value);
        }

        public DelegateCommand<string> ClickNumpadCommand => _clickNumpadCommand ?? (_clickNumpadCommand = new DelegateCommand<string>(OnClickNumpad));

        /// <summary>
        /// Receives raw key events from the view and maps them to numpad actions.
        /// </summary>
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand => _keyDownEventCommand ?? (_keyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler));

        public DelegateCommand RemoveNumpadCommand => _removeNumpadCommand ?? (_removeNumpadCommand = new DelegateCommand(OnRemoveNumpad));

        public DelegateCommand ClearNumpadCommand => _clearNumpadCommand ?? (_clearNumpadCommand = new DelegateCommand(OnClearNumpad));

        public DelegateCommand OpenCashDrawerCommand => _openCashDrawerCommand ?? (_openCashDrawerCommand = new DelegateCommand(OnOpenCashDrawer));

        public DelegateCommand SubmitTimeStampingCommand => _submitTimeStampingCommand ?? (_submitTimeStampingCommand = new DelegateCommand(OnSubmitTimeStamping));

        public DelegateCommand ReloadDataCommand => _reloadDataCommand ?? (_reloadDataCommand = new DelegateCommand(OnReloadData));

        public DelegateCommand SkipTimeStampingCommand => _skipTimeStampingCommand ?? (_skipTimeStampingCommand = new DelegateCommand(OnSkipTimeStamping));

        #endregion



        #region constructor


        #endregion


        #region define-method

        #region initial-data

        public CloseTimeStampingViewModel(IRegionManager regionManager,
            IDialogService dialogService,
            IShopsRepository repository)
        {
            _regionManager = regionManager;
            _dialogService = dialogService;
            _repository = repository;
            _realmManager = new RealmManager();
            // Error logs go to a Logs folder under local application data.
            var folderLog = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\OBLAREX\Logs";

            // Writes JSON to error.txt, rolling daily and keeping seven files; the size limit is 1
            // GiB, and shared mode allows more than one process to write the same file.
            _logError = new Serilog.LoggerConfiguration()
                .Enrich.WithExceptionDetails(new Serilog.Exceptions.Core.DestructuringOptionsBuilder().WithDefaultDestructurers())
                .WriteTo.File(new Serilog.Formatting.Json.JsonFormatter("\n\n", true), System.IO.Path.Combine(folderLog, "error.txt"),
                fileSizeLimitBytes: 1073741824,
                shared: true,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7)
                .CreateLogger();

            // Starts empty so the PIN check works before OnDialogOpened supplies a staff list.
            StaffList = new List<Staff>();
            // Loads the initial denominations for the manual count; ClearDenominationList reloads
            // the same source later.
            DenominationList = new ObservableCollection<Denomination>(Utility.Instance.GetDenomations());
        }

        /// <summary>
        /// Chooses the default audit option from the webhook configuration: recycling machine
        /// vendors get option index 1 and trigger a balance fetch, and every other case gets index
        /// 0.
        /// </summary>
        private void InitialCashMachine()
        {
            try
            {
                // When a recycling vendor is configured, CheckOptions needs at least two entries,
                // because index 1 is read below.
                CheckOptions = Utility.Instance.GetCashAuditOptionsForShift();
                if (!string.IsNullOrWhiteSpace(Utility.Instance.SolveNorettings.WebHookJSONConfig))
                {
                    
                    // The webhook JSON is the only source of the vendor id, and
                    // OnFetchCashMachineBalance reads Configuration again later.
                    Configuration = JsonConvert.DeserializeObject<CashMachineConfiguration>(Utility.Instance.SolveNorettings.WebHookJSONConfig);
                    if (Configuration != null)
                    {
                        if (Utility.Instance.isCashRecyclingMachineVendor(Configuration.vendor_id))
                        {
                            isCashMachineEnabled = true;
                            SelectedCheckOption = CheckOptions[1];
                            // Called without awaiting, so the dialog keeps loading while the
                            // balance request runs.
                            OnFetchCashMachineBalance();
                        }
                        else
                        {
                            isCashMachineEnabled = false;
                            SelectedCheckOption = CheckOptions[0];
                        }
                    }
                    else
                    {
                        isCashMachineEnabled =  false;
                        SelectedCheckOption = CheckOptions[0];
                    }
                }
                else
                {
                    isCashMachineEnabled = false;
                    SelectedCheckOption = CheckOptions[0];
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hides the denomination panel first, which also resets the numpad, so the counted total
        /// replaces the earlier input rather than adding to it.
        /// </summary>
        private void OnOpenCashCounter()
        {
            EnableDenomination(false);
            var parameters = new DialogParameters(){
                { "title", "CashCountingMachine".Translate() ?? "" },
                { "ShowGetTotalButton", true }
            };
            _dialogService.ShowDialogSafe("CashCountDialogView", parameters, r =>
            {
                // A cancelled count leaves the cleared value "0" in place.
                if (r.Result == ButtonResult.OK)
                {
                    double totalValue = r.Parameters.GetValue<double>("TotalValue");
                    DisplayNumber = (totalValue).ToString();
                    ValueNumpad = (totalValue).ToString();
                }
            });
        }

        private void OnToggleShowingDenomination()
        {
            // Clearing first means switching between the numpad and the denomination views always
            // starts from zero, and every quantity is reset.
            OnClearNumpad();
            isShowDenomination = !isShowDenomination;
        }

        /// <summary>
        /// Changing a field of SolveNorettings does not go through SetProperty, so the change is
        /// raised by hand for bindings on the settings object. The SQLite write is not awaited.
        /// </summary>
        private void OnToggleShowingBankNotes()
        {
            // Resets the entered amount and the denomination quantities before the image style
            // changes.
            OnClearNumpad();
            SolveNorettings.isShowRealBankNoteImage = !SolveNorettings.isShowRealBankNoteImage;
            Utility.Instance.SolveNorettings = SolveNorettings;
            SQLiteHelper.Instance.UpdateField("isShowRealBankNoteImage", SolveNorettings.isShowRealBankNoteImage);
            RaisePropertyChanged("SolveNorettings");
        }

        /// <summary>
        /// Public so the view can switch panels directly; it always clears the input as well, even
        /// when the value does not change.
        /// </summary>
        public void EnableDenomination(bool value)
        {
            isShowDenomination = value;
            OnClearNumpad();
        }

        /// <summary>
        /// Opens a quantity numpad for one denomination and then recomputes the total as the sum of
        /// value times quantity over every denomination.
        /// </summary>
        private void OnSelectedDenomination(Denomination denomination)
        {
            var parameters = new DialogParameters(){
                { "Title", "Quantity".Translate() },
                { "ValueNumpad", denomination.qty },
                { "NumpadType", NumpadType.Qty },
                { "isShowCashCountingMachinButton", true },
                { "CustomSaveButtonTitle", $@"{"SetQty".Translate()} ({Utility.Instance.GetDenominationTypeString(denomination.type)}) {denomination.value}" },
            };
            _dialogService.ShowDialogSafe("NumpadView", parameters, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    double valueNumpad = r.Parameters.GetValue<double>("ValueNumpad");

                    if (denomination != null)
                    {
                        // Matches on denom rather than on reference, because the list may have
                        // been rebuilt since the item was bound.
                        var index = DenominationList.ToList().FindIndex(d => d.denom == denomination.denom);
                        if (index >= 0)
                        {
                            // The element is replaced with a new object instead of being edited,
                            // so the ObservableCollection raises a change and the bound item
                            // refreshes; the type is carried over.
                            DenominationList[index] = new Denomination()
                            {
                                denom = denomination.denom,
                                name = denomination.name,
                                value = denomination.value,
                                type = denomination.type,
                                qty = valueNumpad,
                            };
                        }
                    }
                }

                // Runs even when the dialog is cancelled; for example, 100 x 2 and 20 x 3 give
                // 260, which becomes both the display and the submitted value.
                var sumValue = DenominationList.Sum(d => d.value * d.qty);

                DisplayNumber = sumValue.ToString();
                ValueNumpad = sumValue.ToString();

            });
        }

        #endregion

        #region input-manual

        private void KeyDownEventHandler(KeyEventArgs e)
        {
            // Backspace and Delete both remove one character from the end; the field has no
            // cursor.
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                OnRemoveNumpad();
            }
            else
            {
                // Only digits and the decimal point are forwarded, and every other key is ignored.
                switch (InputKey.GetCharFromKey(e.Key))
                {
                    case '.':
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        OnClickNumpad(InputKey.GetCharFromKey(e.Key).ToString());
                        break;
                }


            }
        }

        #endregion

        #region verify-pincode-permission

        /// <summary>
        /// Returns true at once when no staff member needs a PIN for this key; otherwise the
        /// staff's own permission flag decides, and a missing permission opens the PIN dialog.
        /// </summary>
        private bool VerifyPinCode(bool access, List<Staff> selectedStaffList, string key)
        {
            if (selectedStaffList.Count == 0)
            {
                return true;
            }

            var isVerify = access;

            if (!access)
            {
                var parameters = new DialogParameters(){
                    { "StaffList", selectedStaffList },
                    { "PermissionKey", key },
                };

                // The dialog callback overwrites isVerify with whether the dialog ended with OK.
                _dialogService.ShowDialogSafe("VerifyPinCodeView", parameters, r =>
                {
                    isVerify = r.Result == ButtonResult.OK;
                });
            }
            return isVerify;
        }
        #endregion

        #region cash-drawer-method

        private void OnOpenCashDrawer()
        {
            try
            {
                #region auth-pincode

                // Collects the staff members who hold a PIN for the open-drawer permission, and
                // these are the people the PIN dialog offers.
                var selectedListStaff = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_open_cash_register_edit_access");
                // A missing Permission counts as no access, so the PIN dialog is required whenever
                // the collected staff list is not empty.
                if (VerifyPinCode(Permission?.shop_open_cash_register_edit_access ?? false, selectedListStaff, "shop_open_cash_register_edit_access"))
                {
                    DialogParameters parameters = new DialogParameters();
                    parameters.Add("Staff", StaffData);

                    // The notify flag is added only when shop notifications are enabled, a config
                    // exists and that config asks for drawer-open alerts.
                    if (ShopSetting != null && ShopSetting.notification_enables && ShopSetting.notification_config != null)
                    {
                        if (ShopSetting.notification_config.open_cash_drawer)
                        {
                            parameters.Add("isNotifyLineWhenOpenCashDrawer", true);
                        }
                    }
                    _dialogService.ShowDialogSafe("CashDrawerView", parameters, r =>
                    {

                    });

                    // The analytics event is recorded when the PIN check passes, right after the
                    // drawer dialog is shown.
                    SendTrackAnlytics("OpenCashDrawer");
                }
                #endregion
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", CLOSE_TIME_STAMPING_DIALOG_HOST);
            }

        }
        #endregion


        #region numpad-method

        /// <summary>
        /// Appends one key to ValueNumpad, keeps at most two decimal places and at most one point,
        /// and then copies the result to DisplayNumber.
        /// </summary>
        private void OnClickNumpad(string keyContent)
        {
            if (string.IsNullOrWhiteSpace(keyContent))
            {
                return;
            }
            // Input is accepted only while the text has 11 characters or fewer, so it can grow to
            // at most 12 characters.
            if (ValueNumpad.Length <= 11)
            {
                if (!keyContent.Equals("."))
                {

                    // The placeholder is replaced instead of appended to: "0" plus "7" gives "7",
                    // not "07".
                    if (ValueNumpad.Equals("0") || ValueNumpad.Equals("0.00"))
                    {
                        ValueNumpad = keyContent;
                    }
                    else if (CheckLengthDecimalLessTwoDigit())
                    {
                        ValueNumpad += keyContent;
                    }
                }
                else
                {
                    //format decimal
                    if (!ValueNumpad.Contains("."))
                    {
                        // Appends a point only when there is none yet, so "0" becomes "0.", and a
                        // second point is dropped.
                        ValueNumpad += ".";
                    }
                }
            }

            DisplayNumber = ValueNumpad;
        }

        /// <summary>
        /// When the value already has two decimal places, only the last character is removed;
        /// otherwise the shortened text is parsed and formatted again.
        /// </summary>
        private void OnRemoveNumpad()
        {
            if (!CheckLengthDecimalLessTwoDigit())
            {
                if (string.IsNullOrWhiteSpace(ValueNumpad))
                {
                    ValueNumpad = "0";
                }
                // "12.34" becomes "12.3" here with no reformatting.
                ValueNumpad = ValueNumpad.Remove(ValueNumpad.Length - 1);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(ValueNumpad))
                {
                    ValueNumpad = "0";
                }
                var newValue = ValueNumpad.Remove(ValueNumpad.Length - 1);
                // "12.3" becomes "12." and then parses to "12"; a single "5" becomes empty text
                // and falls back to "0".
                ValueNumpad = newValue.Length == 0 ? "0" : double.Parse(newValue).ToString();
            }

            DisplayNumber = ValueNumpad;
        }

        private void OnClearNumpad()
        {
            ValueNumpad = "0";
            DisplayNumber = ValueNumpad;
            // Clearing the amount also resets every denomination quantity, so the two inputs stay
            // consistent.
            ClearDenominationList();
        }

        /// <summary>
        /// Refills the existing collection rather than assigning a new one, so the view stays bound
        /// to the same instance.
        /// </summary>
        private void ClearDenominationList()
        {
            DenominationList.Clear();
            var list = Utility.Instance.GetDenomations();
            foreach (var item in list)
            {
                DenominationList.Add(item);
            }
        }

        /// <summary>
        /// True when the value has no point or fewer than two digits after it: "3" and "3.4" give
        /// true, while "3.45" gives false.
        /// </summary>
        private bool CheckLengthDecimalLessTwoDigit()
        {
            if (string.IsNullOrWhiteSpace(ValueNumpad))
            {
                return true;
            }

            var splitDigit = ValueNumpad.Split('.').ToList();

            return !(splitDigit?.Count > 1) || splitDigit[1].Length < 2;
        }
        #endregion


        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        public SummaryClockSchedule SummaryClockSchedule
        {
            get => _summaryClockSchedule;
            set => SetProperty(ref _summaryClockSchedule, value);
        }

        /// <summary>
        /// Re-entry guard for submission; it is set before the first await and reset in finally, so
        /// repeated taps during a request are ignored.
        /// </summary>
        public bool _isActionPerformed { get; set; } = false;

        /// <summary>
        /// Only the denominations with a positive quantity are sent with the closing record.
        /// </summary>
        private List<Denomination> GetSpecifiedDenominations()
        {
            return DenominationList.Where(d => d.qty > 0.0).ToList();
        }

        /// <summary>
        /// Marks the schedule off with the entered money and the current time, sends it, loads the
        /// shift summary, clears the clocked-in state and closes the dialog with the summary.
        /// </summary>
        private async void OnSubmitTimeStamping()
        {
            if (_isActionPerformed)
            {
                return;
            }

            _isActionPerformed = true;
            bool isSubmitFailed = false;
            try
            {
                ShowLoading();
                // Throws on text that does not parse, and the outer catch turns that into an
                // alert.
                ClockSchedule.after_money = double.Parse(ValueNumpad);
                ClockSchedule.clock_out = Utility.Instance.GetDateTimeCurrent();
                ClockSchedule.status = "off";

                var specifiedDenominations = GetSpecifiedDenominations();
                // When no denomination was counted, the schedule's existing after_denominations
                // list is left unchanged.
                if (specifiedDenominations.Count > 0)
                {
                    ClockSchedule.after_denominations.Clear();
                    foreach (var specifiedItem in specifiedDenominations)
                    {
                        // Copies denom, name, value and qty into fresh objects, so later edits to
                        // the bound list do not touch the submitted data.
                        ClockSchedule.after_denominations.Add(new Denomination()
                        {
                            denom = specifiedItem.denom,
                            name = specifiedItem.name,
                            value = specifiedItem.value,
                            qty = specifiedItem.qty,
                        });
                    }
                }


                var response = await _repository.UpdateClockScheduleAsync(ClockSchedule);

                // Any other success code throws here and ends up in the catch below, which shows
                // the alert and the skip option.
                if (response.success == 1)
                {
                    if (response.data?.Count > 0)
                    {
                        try
                        {
                            // Loads the summary for the first returned schedule id and keeps it
                            // for the closing dialog parameters.
                            var summaryResponse = await _repository.LoadSummaryClockScheduleAsync(response.data[0]._id, true);
                            SummaryClockSchedule = summaryResponse.data;
                        }
                        catch (Exception)
                        {
                            HideLoading();
                            await Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "โหลดข้อมูลสรุปปิดกะการขายไม่สำเร็จ ลองใหม่อีกครั้ง", "", CLOSE_TIME_STAMPING_DIALOG_HOST);
                            // After the user dismisses the alert, the summary load is tried one
                            // more time; if that fails too, the outer catch handles it.
                            var summaryResponse = await _repository.LoadSummaryClockScheduleAsync(response.data[0]._id, true);
                            SummaryClockSchedule = summaryResponse.data;
                        }
                        // The locally stored clock schedule is cleared only after the server
                        // accepted the update.
                        _realmManager.ClearAllClockSchedule();
                    }
                }
                else
                {
                    throw new Exception("Update clock schedule failed");
                }

                DialogParameters parameters = new DialogParameters();
                // Summary parameters are passed only when a summary exists; otherwise the dialog
                // closes with empty parameters.
                if (SummaryClockSchedule != null)
                {
                    parameters.Add("ClockScheduleId", response.data[0]._id);
                    parameters.Add("SummaryClockSchedule", SummaryClockSchedule);
                    parameters.Add("ROUND", ClockSchedule.round);
                    parameters.Add("MONEY", ClockSchedule.after_money);
                }
                // The in-memory settings, the shared Utility copy and SQLite are all updated, so
                // the app no longer treats the shift as open.
                SolveNorettings.isClockIn = false;
                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateField("isClockIn", false);

                // The success toast includes the closed round number.
                notifier.ShowSuccess($@"ปิดการขายรอบที่ {ClockSchedule.round} สำเร็จ");


                HideLoading();
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
            }
            catch (Exception ex)
            {
                isSubmitFailed = true;
                HideLoading();
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", CLOSE_TIME_STAMPING_DIALOG_HOST);
                // After any failure the skip option is shown, so the user can leave without a
                // recorded close.
                isSkipTimeStamping = true;
            }
            finally
            {
                _isActionPerformed = false;
                // Denomination counts are kept after a failure so the user can retry without
                // counting again.
                if (!isSubmitFailed)
                {
                    ClearDenominationList();
                }
            }
        }

        /// <summary>
        /// Retry simply runs the whole submission again with the current input.
        /// </summary>
        private void OnReloadData()
        {
            OnSubmitTimeStamping();
        }

        /// <summary>
        /// Sends the text through Utility's notify method to the PAYMENT_HOOK channel, together
        /// with the shop info.
        /// </summary>
        void SendDebugTelegram(string msg)
        {
            Utility.Instance.NotifyTelegramValneLix($"{msg}", TelegramChannel.PAYMENT_HOOK, Utility.Instance.ShopInfo);
        }
        /// <summary>
        /// Reads the configured machine's inventory, rebuilds DenominationList from it, and sets
        /// the total and changeable balances; the total is also copied into the numpad value.
        /// </summary>
        private async void OnFetchCashMachineBalance()
        {
            try
            {
                // Each supported vendor id has its own branch, and any other id ends in status 2.
                if (Configuration != null && Configuration.vendor_id == "creatuscashbox")
                {
                    CashMachineStatus = 3;
                    // Waits one second in the loading state before the request.
                    await Task.Delay(1000);
                    var response = await Utility.Instance.CashBox_GetBalance_creatus(Configuration);
                    if (response != null)
                    {
                        DenominationList.Clear();
                        foreach (var item in response.data)
                        {
                            // Denomination names drop a ".00" suffix, so "100.00" becomes "100".
                            DenominationList.Add(new Denomination()
                            {
                                denom = item.denom.Replace(".00",""),
                                name = item.denom.Replace(".00", ""),
                                value = item.value,
                                qty = item.inventoryQty,
                                type = Utility.Instance.MapCreatusTypeToDenominationType(item.type),
                            });
                        }

                        var debugText = string.Join("\n", DenominationList.Select(d => $"{d.denom} x {d.qty} {d.type}"));
                        SendDebugTelegram("Denomination from creatus: \n" + debugText);

                        CashMachineStatus = 1;

                        var total = 0.0;
                        foreach (var item in response.data)
                        {
                            // The total counts the whole inventory: 3 notes of 100 and 5 of 20
                            // give 400.
                            total += item.inventoryQty * item.value;
                        }

                        TotalBalanceCashMachine = total;
                        ValueNumpad = total.ToString();
                        DisplayNumber = total.ToString();

                        var changeable = 0.0;
                        foreach (var item in response.data)
                        {
                            // The changeable amount counts only the inStacker quantities at each
                            // value.
                            changeable += item.inStacker * item.value;
                        }

                        ChangeableCashMachine = changeable;
                    }
                    else
                    {
                        CashMachineStatus = 2;
                    }
                }
                else if (Configuration != null && Configuration.vendor_id == "tigerstandalone")
                {
                    CashMachineStatus = 3;
                    await Task.Delay(1000);
                    var response = await Utility.Instance.CashBox_GetBalance_tigerstandalone(Configuration);
                    if (response != null && response.data != null)
                    {
                        CashMachineStatus = 1;

                        var sumAmount = 0.0;
                        foreach (var item in response.data)
                        {
                            sumAmount += item.amount * item.value;
                        }

                        TotalBalanceCashMachine = sumAmount;
                        ValueNumpad = sumAmount.ToString();
                        DisplayNumber = sumAmount.ToString();

                        DenominationList.Clear();
                        foreach (var item in response.data)
                        {
                            // Invariant "0.##" formatting gives "20" for 20.0 and "0.5" for 0.5,
                            // whatever the machine's culture.
                            var denomName = item.value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                            DenominationList.Add(new Denomination()
                            {
                                denom = denomName,
                                name = denomName,
                                value = item.value,
                                qty = item.amount,
                                type = Utility.Instance.MapTigerStandAloneTypeToDenominationType(item.type),
                            });
                        }

                        var debugText = string.Join("\n", DenominationList.Select(d => $"{d.denom} x {d.qty} {d.type}"));
                        SendDebugTelegram("Denomination from tigerstandalone: \n" + debugText);

                        // This branch reports the changeable amount as the same sum as the total.
                        ChangeableCashMachine = sumAmount;
                    }
                    else
                    {
                        CashMachineStatus = 2;
                    }
                }
                else if (Configuration != null && Configuration.vendor_id == "cauley")
                {
                    CashMachineStatus = 3;
                    await Task.Delay(1000);
                    var response = await Utility.Instance.CashBox_GetBalance_cauley(Configuration);
                    if (response != null && response.data != null)
                    {
                        CashMachineStatus = 1;

                        var inventoryData = response.data;

                        // total
                        var totalAmount = inventoryData.total?.amount ?? 0.0;
                        TotalBalanceCashMachine = totalAmount;
                        ValueNumpad = totalAmount.ToString();
                        DisplayNumber = totalAmount.ToString();

                        // changeable = recycle.amount
                        var recycleAmount = inventoryData.recycle?.amount ?? 0.0;
                        ChangeableCashMachine = recycleAmount;

                        // build denominations list
                        DenominationList.Clear();
                        var totalItems = inventoryData.total?.items;
                        if (totalItems != null)
                        {
                            foreach (var item in totalItems)
                            {
                                var denomName = item.value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                                DenominationList.Add(new Denomination()
                                {
                                    denom = denomName,
                                    name = denomName,
                                    value = item.value,
                                    qty = item.qty,
                                    type = Utility.Instance.MapCauleyValueToDenominationType(item.value),
                                });
                            }
                        }

                        var debugText = string.Join("\n", DenominationList.Select(d => $"{d.denom} x {d.qty} {d.type}"));
                        SendDebugTelegram("Denomination from cauley: \n" + debugText);
                    }
                    else
                    {
                        CashMachineStatus = 2;
                    }
                }
                else
                {
                    CashMachineStatus = 2;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed deserialisation or network error, sets status
                // 2 and shows an error toast.
                CashMachineStatus = 2;
                notifier.ShowError("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// When a shift is open, it is closed locally without a server update by resetting the
        /// clock-in flag and round; the dialog closes with OK either way.
        /// </summary>
        private async void OnSkipTimeStamping()
        {
            if (isClockIn)
            {
                try
                {
                    var parameteres = new DialogParameters();
                    // The combined conditions reduce to this: skipPage is added only when
                    // ActionType is "close_timestamp".
                    if (!ActionType.Equals("change_branch") && !ActionType.Equals("logout") && ActionType.Equals("close_timestamp"))
                    {
                        parameteres.Add("skipPage", "TimeStampingView");
                    }
                    SolveNorettings.isClockIn = false;
                    SolveNorettings.RoundClockIn = 0;
                    Utility.Instance.SolveNorettings = SolveNorettings;
                    // Both fields are written to SQLite in one call, so the next start sees no
                    // open shift.
                    await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>()
                    {

                        { "isClockIn",  false},
                        { "RoundClockIn",  0},

                    });

                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameteres));
                }
                catch (Exception)
                {

                }
            }
            else
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters()));
            }
        }
        #endregion

        /// <summary>
        /// Sends an analytics event under the view's name, with the given action stored as
        /// EventAction.
        /// </summary>
        static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("CloseTimeStampingView", new Dictionary<string, string>
            {
                { "EventAction", eventAction }
            });
        }
        static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("CloseTimeStampingView", new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            });
        }

        /// <summary>
        /// Raising this event with a result tells the dialog service to close the dialog.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is never blocked, even while a submission is in progress.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            
        }

        public string ActionType
        {
            get => _actionType;
            set => SetProperty(ref _actionType, value);
        }

        /// <summary>
        /// Loads everything the dialog needs; each parameter is optional, so a missing key leaves
        /// that field unchanged.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Serilog.Log.Information($@"{MethodBase.GetCurrentMethod().Name} {GetType().Name}" + "\n");

            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                isClockIn = SolveNorettings.isClockIn;
                ClockSchedule = _realmManager.GetClockSchedule();
                // Without a stored schedule the round shows 0, but submission still needs
                // ClockSchedule to be set.
                RoundClockIn = ClockSchedule?.round ?? 0;
                DisplayNumber = "0";
                ValueNumpad = "0";

                if (parameters.ContainsKey("Staff"))
                {
                    StaffData = parameters.GetValue<Staff>("Staff");
                }

                if (parameters.ContainsKey("StaffList"))
                {
                    StaffList = parameters.GetValue<List<Staff>>("StaffList");
                }

                if (parameters.ContainsKey("PermissionData"))
                {
                    Permission = parameters.GetValue<PermissionData>("PermissionData");
                }

                if (parameters.ContainsKey("ShopSetting"))
                {
                    ShopSetting = parameters.GetValue<Shop>("ShopSetting");
                }

                if (parameters.ContainsKey("actionType"))
                {
                    ActionType = parameters.GetValue<string>("actionType");
                }
                else
                {
                    // Set to an empty string rather than null, so the Equals checks in
                    // OnSkipTimeStamping have a value to compare.
                    ActionType = "";
                }
                // Runs after the parameters are read, and may start a balance fetch without
                // awaiting it.
                InitialCashMachine();
                UpdateCodeBehide();
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // Waits briefly so the dialog can finish opening before the alert is placed in its
                // host.
                await Task.Delay(300);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", CLOSE_TIME_STAMPING_DIALOG_HOST);
            }
        }

        /// <summary>
        /// The 500 ms delay lets the bindings from OnDialogOpened settle before the code-behind is
        /// told to update.
        /// </summary>
        async void UpdateCodeBehide()
        {
            await Task.Delay(500);
            RequestCodeBehideToUpdate?.Invoke();
        }
    }
}
