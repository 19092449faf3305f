/*
 * Runs a dialog where the user picks a staff member and enters a six-digit PIN, using the
 * on-screen numpad or the keyboard, and closes with OK once the PIN checks out. Digits collect in
 * PinCodeList. When the sixth digit arrives, OnClickNumpad joins them and asks the shops
 * repository to verify them for the selected staff. If that call throws, it compares them against
 * the staff member's stored BCrypt hash instead. The host opens the dialog with a StaffList
 * parameter, and SelectedStaff must be set before digits come in, because both checks read its id
 * and hash.
 */
using solbeto.Constants;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Localization;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Realms;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;

namespace solbeto.ViewModels
{
    public class VerifyPinCodeViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Passed to ShowAlertDialogAsync as the host name, so error alerts appear inside this
        /// dialog.
        /// </summary>
        private const string VERIFY_PIN_CODE_DIALOG_HOST = "VerifyPinCodeDialogHost";
        /// <summary>
        /// Raised with ButtonResult.OK after a successful online or offline check; Prism's dialog
        /// service closes the dialog when it fires.
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        private readonly IShopsRepository _repository;

        #region Properties

        private string _title = "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        private bool _isShowPinCode;
        public bool isShowPinCode
        {
            get { return _isShowPinCode; }
            set { SetProperty(ref _isShowPinCode, value); }
        }

        private bool _isInvalid;
        public bool isInvalid
        {
            get { return _isInvalid; }
            set { SetProperty(ref _isInvalid, value); }
        }

        private string _errorMessage;
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { SetProperty(ref _errorMessage, value); }
        }

        private ObservableCollection<Staff> _staffList;

        public ObservableCollection<Staff> StaffList
        {
            get { return _staffList; }
            set { SetProperty(ref _staffList, value); }
        }
        private readonly RealmManager _realmManager;
        private Staff _selectedStaff;

        public Staff SelectedStaff
        {
            get { return _selectedStaff; }
            // Choosing staff with enable_pin_code shows PIN entry and clears any error; choosing
            // staff without it hides entry, sets a fixed error message and drops any digits
            // already typed.
            set
            {
                SetProperty(ref _selectedStaff, value);
                if (value.enable_pin_code)
                {
                    isInvalid = false;
                    isShowPinCode = true;
                }
                else
                {
                    isInvalid = true;
                    isShowPinCode = false;
                    ErrorMessage = "คุณยังไม่มีรหัส PIN ตั้ง PIN ได้ที่ หน้าพนักงาน";
                    PinCodeList.Clear();
                }
            }
        }

        private ObservableCollection<string> _pinCodeList;

        public ObservableCollection<string> PinCodeList
        {
            get { return _pinCodeList; }
            set { SetProperty(ref _pinCodeList, value); }
        }

        private SolveNorettings _solveNorettings;

        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        #endregion

        private DelegateCommand<string> _clickNumpadCommand;

        public DelegateCommand<string> ClickNumpadCommand =>
            _clickNumpadCommand ?? (_clickNumpadCommand = new DelegateCommand<string>(OnClickNumpad));

        /// <summary>
        /// Appends one digit, ignoring blank input and any key once six digits are held. Reaching
        /// exactly six runs verification: keys 1,2,3,4,5,6 join to "123456", which is sent with
        /// SelectedStaff._id. A success of 1 closes with OK, and any other value marks the entry
        /// invalid. Callers don't await this method.
        /// </summary>
        private async void OnClickNumpad(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            if (PinCodeList.Count < 6)
            {
                isInvalid = false;
                PinCodeList.Add(value);
            }
            else
            {
                return;
            }

            if (PinCodeList.Count == 6)
            {
                try
                {
                    ShowLoading();
                    var pin = string.Join("", PinCodeList);
                    var response = await _repository.VerifyPinCodeAsync(SelectedStaff._id, pin);

                    HideLoading();

                    if (response.success == 1)
                    {
                        isInvalid = false;
                        RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                    }
                    else
                    {
                        isInvalid = true;
                        ErrorMessage = "PIN ไม่ถูกต้อง";
                    }
                }
                catch (Exception e)
                {
                    VerifyPinCodeFromOffline();
                    HideLoading();
                    ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
                }

                // Cleared after every attempt, passed or failed, so the next key starts a fresh
                // PIN.
                PinCodeList.Clear();
            }
        }

        /// <summary>
        /// Verifies the joined digits against SelectedStaff.pin_code with BCrypt. It depends on
        /// PinCodeList not yet being cleared. Any exception, such as one from a hash BCrypt cannot
        /// parse, is swallowed and leaves isInvalid and ErrorMessage as they were.
        /// </summary>
        private void VerifyPinCodeFromOffline()
        {
            try
            {
                var pin = string.Join("", PinCodeList);
                var isValid = BCrypt.Net.BCrypt.Verify(pin, SelectedStaff.pin_code);
                if (isValid)
                {
                    isInvalid = false;
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                }
                else
                {
                    isInvalid = true;
                    ErrorMessage = "PIN ไม่ถูกต้อง";
                }
            }
            catch (Exception)
            {
            }
        }

        private DelegateCommand _removeNumpadCommand;

        public DelegateCommand RemoveNumpadCommand =>
            _removeNumpadCommand ?? (_removeNumpadCommand = new DelegateCommand(OnRemoveNumpad));

        /// <summary>
        /// Built in the constructor, unlike the two lazily created commands above.
        /// </summary>
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand { get; private set; }

        /// <summary>
        /// Removes the most recent digit; does nothing when no digits are held.
        /// </summary>
        private void OnRemoveNumpad()
        {
            if (PinCodeList.Count > 0)
                PinCodeList.RemoveAt(PinCodeList.Count - 1);
        }

        /// <summary>
        /// PinCodeList is created here so the SelectedStaff setter and OnClickNumpad have a list
        /// before any dialog parameters arrive.
        /// </summary>
        public VerifyPinCodeViewModel(IShopsRepository repository)
        {
            _realmManager = new RealmManager();
            _repository = repository;
            PinCodeList = new ObservableCollection<string>();

            KeyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler);
        }

        /// <summary>
        /// Back and Delete remove a digit. Keys that map to '0'–'9' through InputKey.GetCharFromKey
        /// go through OnClickNumpad, so keyboard input shares the numpad's six-digit limit and
        /// verification. All other keys are ignored.
        /// </summary>
        private void KeyDownEventHandler(KeyEventArgs e)
        {
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                OnRemoveNumpad();
                return;
            }

            var c = InputKey.GetCharFromKey(e.Key);

            switch (c)
            {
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
                default:
                    return;
            }
        }

        void ShowLoading()
        {
            isLoading = true;
        }

        void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// Not awaited by callers; the alert is shown in this dialog's host.
        /// </summary>
        private async void ShowAlertMessage(string message, string title)
        {
            await Utility.Instance.ShowAlertDialogAsync(title, message, "", VERIFY_PIN_CODE_DIALOG_HOST);
        }

        /// <summary>
        /// Sends an App Center event named VerifyPinCodeView carrying the given action.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("VerifyPinCodeView",
                new Dictionary<string, string>()
                {
                    {"EventAction", eventAction}
                });
        }

        /// <summary>
        /// Same event name with the fixed action "Navigate"; sent once the staff list has loaded.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("VerifyPinCodeView",
                new Dictionary<string, string>()
                {
                    {"EventAction", "Navigate"}
                });
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Copies the "StaffList" parameter into an observable collection. If it is missing,
        /// GetValue yields null and the collection constructor throws. Any failure here waits 300
        /// ms before showing the error alert. "PermissionKey" is read but not used further.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");

            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                var staffList = parameters.GetValue<List<Staff>>("StaffList");
                var permissionKey = parameters.GetValue<string>("PermissionKey");
                StaffList = new ObservableCollection<Staff>(staffList);
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                await Task.Delay(300);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        private void SendNotificationLine(string key)
        {
        }
    }
}
