/*
 * Backs a lock-screen settings dialog. When the dialog opens, it loads values from the shared
 * Utility.Instance.SolveNorettings object. After that, each change is written back to that object
 * and to SQLite through SQLiteHelper. Toggles and the idle countdown save from their property
 * setters. The auto-dim flag, scheduled-lock flag and lock/unlock times are folded into the
 * extraSettings string through ExtraSettingsObj. PIN creation and removal run as a small state
 * machine keyed by the StatePassCode string: keypad presses fill PassCodeList one entry at a time,
 * and the current step acts once four entries are collected.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Properties;
using solbeto.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using solbeto.DatabaseServices;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace solbeto.ViewModels
{
    public class LockScreenSettingsDialogViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Used only to publish ApplicationIdleSettingChangeEvent after the idle countdown changes.
        /// </summary>
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        private string _title = "Lock Screen Settings";
        /// <summary>
        /// After OnDialogOpened this holds the same reference as Utility.Instance.SolveNorettings,
        /// so writes through either name reach one object.
        /// </summary>
        private SolveNorettings _solveNorettings;
        private bool _hasPassCode;
        private int _countdownTime;
        private bool _isServerPasscode;
        private bool _isEnableFingerPrint;
        private bool _isEnableAutoDimLockScreen;
        private bool _isEnableScheduledLockScreen;
        private DateTime? _scheduledAutoLockTime;
        private DateTime? _scheduledAutoUnlockTime;
        /// <summary>
        /// Holds "", "CreateFirstPassCode", "CreateConfirmPassCode" or "ClearPassCode"; the empty
        /// string means no PIN flow is running and keypad input is ignored.
        /// </summary>
        private string _statePassCode = "";
        /// <summary>
        /// True while the user is in a PIN-change flow (create / confirm / clear).
        /// </summary>
        public bool IsPinFlowActive => !string.IsNullOrEmpty(StatePassCode);
        private string _titlePassCodeTextBlock = "";

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }
        public bool HasPassCode
        {
            get { return _hasPassCode; }
            set { SetProperty(ref _hasPassCode, value); }
        }
        public int CountdownTime
        {
            get { return _countdownTime; }
            set
            {
                // SetProperty returns true only when the value actually changes, so assigning the
                // same number does not trigger a database write.
                if (SetProperty(ref _countdownTime, value))
                {
                    UpdateIdleCountDownInDB(value);
                }
            }
        }
        public bool isServerPasscode
        {
            get { return _isServerPasscode; }
            set
            {
                if (SetProperty(ref _isServerPasscode, value))
                {
                    UpdateIsServerPasscode(value);
                }
            }
        }
        public bool isEnableFingerPrint
        {
            get { return _isEnableFingerPrint; }
            set
            {
                if (SetProperty(ref _isEnableFingerPrint, value))
                {
                    UpdateIsEnableFingerPrint(value);
                }
            }
        }
        /// <summary>
        /// Whether the lock screen dims automatically.
        /// Persists to SolveNorettings.extraSettings via SQLiteHelper.
        /// </summary>
        public bool isEnableAutoDimLockScreen
        {
            get { return _isEnableAutoDimLockScreen; }
            set
            {
                if (SetProperty(ref _isEnableAutoDimLockScreen, value))
                {
                    UpdateIsEnableAutoDimLockScreen(value);
                }
            }
        }

        public bool isEnableScheduledLockScreen
        {
            get { return _isEnableScheduledLockScreen; }
            // Changing any one of the three scheduled-lock properties rewrites all three together,
            // using the current values of the other two.
            set { if (SetProperty(ref _isEnableScheduledLockScreen, value)) SaveScheduledLockSettings(); }
        }
        public DateTime? ScheduledAutoLockTime
        {
            get { return _scheduledAutoLockTime; }
            set { if (SetProperty(ref _scheduledAutoLockTime, value)) SaveScheduledLockSettings(); }
        }
        public DateTime? ScheduledAutoUnlockTime
        {
            get { return _scheduledAutoUnlockTime; }
            set { if (SetProperty(ref _scheduledAutoUnlockTime, value)) SaveScheduledLockSettings(); }
        }
        public string StatePassCode
        {
            get { return _statePassCode; }
            set
            {
                // IsPinFlowActive is derived from this value and has no setter, so its change
                // notice must be raised by hand here.
                if (SetProperty(ref _statePassCode, value))
                {
                    RaisePropertyChanged(nameof(IsPinFlowActive));
                }
            }
        }
        public string TitlePassCodeTextBlock
        {
            get { return _titlePassCodeTextBlock; }
            set { SetProperty(ref _titlePassCodeTextBlock, value); }
        }
        /// <summary>
        /// One string per key press, in entry order; reaching four entries makes OnClickPassCode
        /// act on the current step.
        /// </summary>
        private ObservableCollection<string> _passCodeList;
        public ObservableCollection<string> PassCodeList
        {
            get { return _passCodeList; }
            set { SetProperty(ref _passCodeList, value); }
        }
        private string _passCodeFirst = "";
        public string PassCodeFirst
        {
            get { return _passCodeFirst; }
            set { SetProperty(ref _passCodeFirst, value); }
        }

        private string _passCodeConfirm = "";
        public string PassCodeConfirm
        {
            get { return _passCodeConfirm; }
            set { SetProperty(ref _passCodeConfirm, value); }
        }

        public DelegateCommand StartCreatePassCodeCommand { get; private set; }
        public DelegateCommand StartClearPassCodeCommand { get; private set; }
        public DelegateCommand CancelPinFlowCommand { get; private set; }
        public DelegateCommand<string> ClickPassCodeCommand { get; private set; }
        public DelegateCommand DeleteKeyPassCodeCommand { get; private set; }
        public DelegateCommand ClickClearCommand { get; private set; }
        public DelegateCommand CloseDialogCommand { get; private set; }

        public event Action<IDialogResult> RequestClose;


        /// <summary>
        /// Toasts appear at the bottom-left of the main window, offset 10 by 10, each lasting 3
        /// seconds, with at most 5 shown at once. The initializer reads Application.Current at
        /// construction, so a running WPF application with a main window is required.
        /// </summary>
        private SafeNotifier notifier = new SafeNotifier(cfg =>
            {
                cfg.PositionProvider = new SafeWindowPositionProvider(
                    Application.Current.MainWindow,
                    Corner.BottomLeft,
                    10,
                    10
                );

                cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor
                (
                    TimeSpan.FromSeconds(3),
                    MaximumNotificationCount.FromCount(5)
                );

                cfg.Dispatcher = Application.Current.Dispatcher;
            });

        public LockScreenSettingsDialogViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
            PassCodeList = new ObservableCollection<string>();
            StartCreatePassCodeCommand = new DelegateCommand(OnStartCreatePassCode);
            StartClearPassCodeCommand = new DelegateCommand(OnStartClearPassCode);
            CancelPinFlowCommand = new DelegateCommand(OnCancelPinFlow);
            ClickPassCodeCommand = new DelegateCommand<string>(OnClickPassCode);
            DeleteKeyPassCodeCommand = new DelegateCommand(OnDeleteKeyPassCode);
            ClickClearCommand = new DelegateCommand(OnClickClear);
            CloseDialogCommand = new DelegateCommand(OnCloseDialog);
        }

        /// <summary>
        /// Starts the create flow at its first step and clears any digits or earlier entries, so a
        /// new PIN is always entered twice from scratch.
        /// </summary>
        private void OnStartCreatePassCode()
        {
            PassCodeList.Clear();
            PassCodeFirst = "";
            PassCodeConfirm = "";
            StatePassCode = "CreateFirstPassCode";
            TitlePassCodeTextBlock = "LockScreenCreatePIN".Translate();
        }

        /// <summary>
        /// Starts the removal flow, which needs the current PIN typed once before the stored PIN is
        /// cleared.
        /// </summary>
        private void OnStartClearPassCode()
        {
            PassCodeList.Clear();
            PassCodeFirst = "";
            PassCodeConfirm = "";
            StatePassCode = "ClearPassCode";
            TitlePassCodeTextBlock = "LockScreenConfirmPin".Translate();
        }

        private void OnCancelPinFlow()
        {
            PassCodeList.Clear();
            PassCodeFirst = "";
            PassCodeConfirm = "";
            StatePassCode = "";
            TitlePassCodeTextBlock = "";
        }

        /// <summary>
        /// Clears only the digits typed so far; the current step and PassCodeFirst are kept.
        /// </summary>
        private void OnClickClear()
        {
            PassCodeList.Clear();
        }

        private void OnDeleteKeyPassCode()
        {
            if (PassCodeList.Count > 0)
            {
                PassCodeList.RemoveAt(PassCodeList.Count - 1);
            }
        }

        /// <summary>
        /// Each key press appends one entry, and nothing else happens until four entries are
        /// collected. For example, in the create flow, pressing 1,2,3,4 stores "1234" as
        /// PassCodeFirst and moves to the confirm step. Pressing 1,2,3,5 next fails the match and
        /// stays in the confirm step with "1234" kept, so only the confirmation is retried. Being
        /// async void, any exception that escapes here cannot be awaited by the caller.
        /// </summary>
        private async void OnClickPassCode(string passCode)
        {
            // Only accept keypad input when a PIN flow is active.
            if (!IsPinFlowActive) return;
            if (string.IsNullOrEmpty(passCode))
            {
                return;
            }
            PassCodeList.Add(passCode);
            // Fewer than four entries means the PIN is not complete yet. Every branch below clears
            // the list once four entries are reached.
            if (PassCodeList.Count != 4)
            {
                return;
            }
            switch (StatePassCode)
            {
                case "CreateFirstPassCode":
                    // Concatenates the entries in order, e.g. "1","2","3","4" becomes "1234".
                    PassCodeFirst = PassCodeList.Aggregate("", (acc, x) => acc + x);
                    PassCodeList.Clear();
                    StatePassCode = "CreateConfirmPassCode";
                    TitlePassCodeTextBlock = "LockScreenConfirmPINAgain".Translate();
                    break;
                case "CreateConfirmPassCode":
                    try
                    {
                        PassCodeConfirm = PassCodeList.Aggregate("", (acc, x) => acc + x);
                        PassCodeList.Clear();
                        if (PassCodeFirst.Equals(PassCodeConfirm))
                        {
                            // The in-memory settings are changed before the database write. If
                            // UpdateFields throws, these values are already set, the catch shows
                            // an alert, and the step stays at confirm because the lines that reset
                            // it are skipped.
                            SolveNorettings.PassCode = PassCodeConfirm;
                            SolveNorettings.isLockScreen = true;
                            Utility.Instance.SolveNorettings = SolveNorettings;
                            var updates1 = new Dictionary<string, object>
                            {
                                { "PassCode", PassCodeConfirm },
                                { "isLockScreen", true }
                            };
                            await SQLiteHelper.Instance.UpdateFields(updates1);
                            // HasPassCode and the flow reset happen only after the write has
                            // completed.
                            HasPassCode = true;
                            StatePassCode = "";
                            TitlePassCodeTextBlock = "";
                            notifier.ShowSuccess("LockScreenCreatePINSuccessful".Translate());
                        }
                        else
                        {
                            // Reassigning the same value raises no change notice. The effect is
                            // that the user stays on the confirm step while PassCodeFirst is kept.
                            StatePassCode = "CreateConfirmPassCode";
                            TitlePassCodeTextBlock = "ConfirmLockScreenPinAgain".Translate();
                            notifier.ShowError("LockScreenInvalidPinError".Translate());
                        }

                    }
                    catch (Exception ex)
                    {
                        Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost");
                    }
                    break;
                case "ClearPassCode":
                    try
                    {
                        PassCodeFirst = PassCodeList.Aggregate("", (acc, x) => acc + x);
                        PassCodeList.Clear();
                        // A null stored PIN never matches, so removal then always fails with the
                        // invalid-PIN message.
                        if (SolveNorettings.PassCode != null && SolveNorettings.PassCode.Equals(PassCodeFirst))
                        {
                            // Stored as an empty string, which OnDialogOpened reads as "no PIN"
                            // when it sets HasPassCode.
                            SolveNorettings.PassCode = "";
                            SolveNorettings.isLockScreen = false;
                            Utility.Instance.SolveNorettings = SolveNorettings;
                            var updates2 = new Dictionary<string, object>
                            {
                                { "PassCode", "" },
                                { "isLockScreen", false }
                            };
                            await SQLiteHelper.Instance.UpdateFields(updates2);
                            HasPassCode = false;
                            StatePassCode = "";
                            TitlePassCodeTextBlock = "";
                            notifier.ShowSuccess("LockScreenCancelSuccessful".Translate());
                        }
                        else
                        {
                            StatePassCode = "ClearPassCode";
                            TitlePassCodeTextBlock = "LockScreenConfirmPin".Translate();
                            notifier.ShowError("LockScreenInvalidPinError".Translate());
                        }
                    }
                    catch (Exception ex)
                    {
                        Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost");
                    }
                    break;
                // Reached only when the state holds an unrecognised non-empty value; the collected
                // digits are dropped.
                default:
                    PassCodeList.Clear();
                    break;
            }
        }
        /// <summary>
        /// The comparison with the stored value skips duplicate writes and event publishing. When
        /// it changes, listeners of ApplicationIdleSettingChangeEvent are told to re-read the idle
        /// setting. Exceptions are caught and dropped without a message.
        /// </summary>
        private async void UpdateIdleCountDownInDB(int value)
        {
            try
            {
                if (SolveNorettings != null)
                {
                    if (SolveNorettings.idleCountDownMinutesLockScreen != value)
                    {
                        SolveNorettings.idleCountDownMinutesLockScreen = value;
                        // Normally the same object as the line above, since OnDialogOpened assigns
                        // that reference. The assignment matters only if the two references
                        // differ.
                        Utility.Instance.SolveNorettings.idleCountDownMinutesLockScreen = value;
                        await SQLiteHelper.Instance.UpdateField("idleCountDownMinutesLockScreen", value);
                        _ea.GetEvent<ApplicationIdleSettingChangeEvent>().Publish();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Unlike the idle countdown, this writes on every setter change without comparing to the
        /// stored value, because the setter already filters out equal values.
        /// </summary>
        private async void UpdateIsServerPasscode(bool value)
        {
            try
            {
                if (SolveNorettings != null)
                {
                    SolveNorettings.isEnableOnlineUnLockScreen = value;
                    Utility.Instance.SolveNorettings.isEnableOnlineUnLockScreen = value;
                    await SQLiteHelper.Instance.UpdateField("isEnableOnlineUnLockScreen", value);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Same pattern as UpdateIsServerPasscode: update the in-memory flag on both references,
        /// then save the single field.
        /// </summary>
        private async void UpdateIsEnableFingerPrint(bool value)
        {
            try
            {
                if (SolveNorettings != null)
                {
                    SolveNorettings.isEnableFingerPrint = value;
                    Utility.Instance.SolveNorettings.isEnableFingerPrint = value;
                    await SQLiteHelper.Instance.UpdateField("isEnableFingerPrint", value);
                }
            }
            catch (Exception)
            {
            }
        }
        private async void UpdateIsEnableAutoDimLockScreen(bool value)
        {
            try
            {
                // Works on the shared Utility settings, not the dialog's SolveNorettings, and does
                // nothing when those are null. The whole extraSettings string is saved as one
                // field.
                var s = Utility.Instance.SolveNorettings;
                if (s == null) return;
                var e = s.ExtraSettingsObj;
                e.isEnableAutoDimLockScreen = value;
                // The modified object is assigned back through ExtraSettingsObj before
                // extraSettings is read and saved. The saved string is the one read after this
                // assignment.
                s.ExtraSettingsObj = e;
                if (SolveNorettings != null)
                    SolveNorettings.extraSettings = s.extraSettings;
                await SQLiteHelper.Instance.UpdateField("extraSettings", s.extraSettings);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Stores the flag and both times inside extraSettings and saves the whole string as one
        /// field. A null time is saved as "", and 22:30 is saved as "22:30". Does nothing when the
        /// shared settings are null, and any exception is ignored.
        /// </summary>
        private async void SaveScheduledLockSettings()
        {
            try
            {
                var s = Utility.Instance.SolveNorettings;
                if (s == null) return;
                var e = s.ExtraSettingsObj;
                e.isEnableScheduledLockScreen = isEnableScheduledLockScreen;
                e.scheduledAutoLockTime = FormatTimeString(ScheduledAutoLockTime);
                e.scheduledAutoUnlockTime = FormatTimeString(ScheduledAutoUnlockTime);
                s.ExtraSettingsObj = e;
                if (SolveNorettings != null)
                    SolveNorettings.extraSettings = s.extraSettings;
                await SQLiteHelper.Instance.UpdateField("extraSettings", s.extraSettings);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Accepts only exact 24-hour "HH:mm" in the invariant culture. For example, "07:05" gives
        /// today's date at 07:05, while "7:05", "7:05 PM" or a blank string give null.
        /// </summary>
        private static DateTime? ParseTimeString(string hhmm)
        {
            if (string.IsNullOrWhiteSpace(hhmm)) return null;
            if (DateTime.TryParseExact(hhmm, "HH:mm",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var t))
                return t;
            return null;
        }

        /// <summary>
        /// The inverse of ParseTimeString: null gives "", and the date and seconds are dropped, so
        /// 14:30:45 on any day becomes "14:30".
        /// </summary>
        private static string FormatTimeString(DateTime? value)
        {
            if (!value.HasValue) return "";
            return value.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        private void OnCloseDialog()
        {
            // Always reports OK; there is no cancel path, because every setting has already been
            // saved as it changed.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        #region IDialogAware implementation
        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Backing fields are set directly, with change notices raised by hand, so loading
            // values does not run the setters' save methods and write the just-read values back.
            // This assumes Utility.Instance.SolveNorettings is set before the dialog opens.
            SolveNorettings = Utility.Instance.SolveNorettings;
            _countdownTime = SolveNorettings.idleCountDownMinutesLockScreen;
            RaisePropertyChanged(nameof(CountdownTime));
            _isServerPasscode = SolveNorettings.isEnableOnlineUnLockScreen;
            RaisePropertyChanged(nameof(isServerPasscode));
            _isEnableFingerPrint = SolveNorettings.isEnableFingerPrint;
            RaisePropertyChanged(nameof(isEnableFingerPrint));

            // The auto-dim flag, scheduled-lock flag and both times all come from the
            // extraSettings object rather than from their own fields.
            var extras = SolveNorettings.ExtraSettingsObj;
            _isEnableAutoDimLockScreen = extras.isEnableAutoDimLockScreen;
            RaisePropertyChanged(nameof(isEnableAutoDimLockScreen));
            _isEnableScheduledLockScreen = extras.isEnableScheduledLockScreen;
            RaisePropertyChanged(nameof(isEnableScheduledLockScreen));
            // A stored time that is missing or not in "HH:mm" form loads as null, leaving the
            // picker empty.
            _scheduledAutoLockTime = ParseTimeString(extras.scheduledAutoLockTime);
            RaisePropertyChanged(nameof(ScheduledAutoLockTime));
            _scheduledAutoUnlockTime = ParseTimeString(extras.scheduledAutoUnlockTime);
            RaisePropertyChanged(nameof(ScheduledAutoUnlockTime));

            // Any null or empty stored PIN counts as no PIN.
            HasPassCode = !string.IsNullOrEmpty(SolveNorettings.PassCode);
            // Resets any PIN flow left unfinished before, so keypad input is ignored until a start
            // command runs again.
            StatePassCode = "";
            TitlePassCodeTextBlock = "";
            PassCodeList.Clear();
        }
        public bool CanCloseDialog()
        {
            // Closing is never blocked, even mid PIN flow; the flow is reset on the next open.
            return true;
        }
        public void OnDialogClosed()
        {
        }
        #endregion

    }
}
