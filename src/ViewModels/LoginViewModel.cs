/*
 * Drives a WPF login screen built on Prism and MaterialDesign. It binds the form fields, validates
 * them, and authenticates through the shops repository. On success it stores tokens and a BCrypt
 * hash of the password, syncs the remembered-email list, and then routes to the dashboard,
 * cash-register or branch view depending on how many shops and cash registers come back. Failed
 * attempts are counted, and a third failure locks the login command behind a 90-second
 * DispatcherTimer countdown. When the online call throws, one of three things happens: a parseable
 * server rejection is shown, private-connect or admin mode shows the raw error, or the stored
 * email and hash can allow an offline entry. Navigating in subscribes to private-connect status
 * and syncs the language picker; navigating out clears the credentials and unsubscribes.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.AppCenter.Analytics;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Localization;
using solbeto.Model;
using solbeto.Properties;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    /// <summary>
    /// KeepAlive is true and IsNavigationTarget always returns true, so the region reuses one
    /// instance. Fields such as the failure count, the tap counters and a running lockout timer
    /// therefore survive navigating away and back.
    /// </summary>
    public class LoginViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        // Dedicated DialogHost identifier for this view's dialogs.
        private const string LOGIN_DIALOG_HOST = "LoginDialogHost";

        /// <summary>
        /// Holds the login button caption. It starts as "Login", the lockout timer replaces it with
        /// a translated countdown, and ResetLoginFailures and InitializeLoginFailurePrevention put
        /// it back to "Login".
        /// </summary>
        private string _loginButtonText = "Login";

        private bool _isDev;
        public bool isDev
        {
            get { return _isDev; }
            set { SetProperty(ref _isDev, value); }
        }

        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        private bool _isLoginLocked;
        public bool IsLoginLocked
        {
            get { return _isLoginLocked; }
            set { SetProperty(ref _isLoginLocked, value); }
        }

        private int _countdownSeconds;
        public int CountdownSeconds
        {
            get { return _countdownSeconds; }
            set { SetProperty(ref _countdownSeconds, value); }
        }

        public string LoginButtonText 
        { 
            get => _loginButtonText;
            set { SetProperty(ref _loginButtonText, value); }
        }

        #region Language Layout

        private ObservableCollection<LanguageOption> _languageOptions;
        public ObservableCollection<LanguageOption> LanguageOptions 
        { 
            get => _languageOptions; 
            set => SetProperty(ref _languageOptions, value); 
        }

        private LanguageOption _selectedLanguage;
        public LanguageOption SelectedLanguage
        {
            get => _selectedLanguage;
            set 
            { 
                // The return value of SetProperty is ignored, so OnLanguageSelected runs on every
                // non-null assignment. That includes re-assigning the current option from
                // OnNavigatedTo, so each visit republishes, reapplies and re-saves the language.
                SetProperty(ref _selectedLanguage, value);
                if (value != null)
                {
                    OnLanguageSelected(value);
                }
            }
        }

        #endregion

        #region Variable For TextBox

        private string _email = "";
        public string Email
        {
            get { return _email; }
            set
            {
                // Re-evaluates LoginCommand's CanExecute on every keystroke, so the button enables
                // as soon as isValidate passes.
                SetProperty(ref _email, value);
                LoginCommand.RaiseCanExecuteChanged();
                // Only switches remember-me on, never off. If the typed text exactly matches a
                // stored suggestion (case-sensitive Equals), isRememberMe becomes true; typing a
                // new address leaves the current value unchanged.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    var isOldEmailData = EmailSuggestList.Where(item => item.Equals(value)).FirstOrDefault();
                    if (isOldEmailData != null)
                    {
                        isRememberMe = true;
                    }
                }
            }
        }

        private string _password = "";
        public string Password
        {
            get { return _password; }
            set
            {
                SetProperty(ref _password, value);
                LoginCommand.RaiseCanExecuteChanged();
            }
        }


        /// <summary>
        /// Used only in admin mode. OnLoginAsync passes Email together with this pair to
        /// LoginForAdminAsync and returns early if any of the three is blank.
        /// </summary>
        private string _emailAdmin = "";
        public string EmailAdmin
        {
            get { return _emailAdmin; }
            set { SetProperty(ref _emailAdmin, value); }
        }

        private string _passwordAdmin = "";
        public string PasswordAdmin
        {
            get { return _passwordAdmin; }
            set { SetProperty(ref _passwordAdmin, value); }
        }

        private bool _isShowPassword;
        public bool isShowPassword
        {
            get { return _isShowPassword; }
            set { SetProperty(ref _isShowPassword, value); }
        }

        /// <summary>
        /// isValidate returns true whenever admin mode is on, so toggling it must refresh
        /// CanExecute. Otherwise the button would keep its previous enabled state.
        /// </summary>
        private bool _isEnableModeAdmin;
        public bool isEnableModeAdmin
        {
            get { return _isEnableModeAdmin; }
            set
            {
                SetProperty(ref _isEnableModeAdmin, value);
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        private string _version;
        public string Version
        {
            get { return _version; }
            set { SetProperty(ref _version, value); }
        }

        /// <summary>
        /// The view hands its suggestion popup to this property so that choosing or deleting a
        /// suggestion can close it from here.
        /// </summary>
        private Popup _emailSuggestionPopup;
        public Popup EmailSuggestionPopup
        {
            get { return _emailSuggestionPopup; }
            set { SetProperty(ref _emailSuggestionPopup, value); }
        }

        #endregion

        #region Variable For Dev Mode

        /// <summary>
        /// Counts rapid taps toward the hidden dev-mode and admin-menu triggers. Seven taps in a
        /// row, each no more than 250 ms after the previous one, fire the action.
        /// </summary>
        int countEnableDevMode = 0;
        int countEnablePrivateMode = 0;
        /// <summary>
        /// Holds only the millisecond component (0–999) of the last tap, and both tap handlers
        /// share it. For example, a tap at x.100 s followed by one at x.300 s gives a difference of
        /// 200, which keeps the run going.
        /// </summary>
        int _lastKeystroke = DateTime.Now.Millisecond;
        #endregion

        #region Failure Prevention Properties

        /// <summary>
        /// Consecutive failures since the last reset. HandleLoginFailure increments it;
        /// ResetLoginFailures and InitializeLoginFailurePrevention set it back to 0.
        /// </summary>
        private int _loginFailureCount = 0;
        private DispatcherTimer _lockoutTimer;
        private DateTime _lastFailedLoginTime;

        #endregion

        #region Command Flow

        private readonly IEventAggregator _ea;
        private readonly IRegionManager _regionManager;
        private readonly RealmManager _realmManager;
        private readonly IShopsRepository _repository;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Created lazily on first access and cached in _loadDataCommand, so the view always binds
        /// to the same command instance.
        /// </summary>
        public DelegateCommand LoadDataCommand => _loadDataCommand ?? (_loadDataCommand = new DelegateCommand(OnLoadData));

        public DelegateCommand<KeyEventArgs> KeyDownEventCommand { get; private set; }

        public DelegateCommand LoginCommand { get; private set; }

        public DelegateCommand DemoLoginCommand { get; private set; }

        public DelegateCommand ForgotPasswordCommand { get; private set; }

        public DelegateCommand RegisterCommand { get; private set; }

        public DelegateCommand OpenEcommerceCommand { get; private set; }

        public DelegateCommand EnableDevModeCommand { get; private set; }

        public DelegateCommand EnablePrivateModeCommand { get; private set; }

        public DelegateCommand CloseCommand { get; private set; }

        public DelegateCommand OpenManualCommand { get; private set; }

        public DelegateCommand OpenAccessoryCommand { get; private set; }

        public DelegateCommand OpenContactCommand { get; private set; }

        public DelegateCommand CheckUpdateCommand { get; private set; }

        public DelegateCommand ManageMACommand { get; private set; }

        public DelegateCommand PrintJobLogsCommand { get; private set; }

        public DelegateCommand SendDebugCommand { get; private set; }

        public DelegateCommand OpenLocalWebServerSettingCommand { get; private set; }

        public DelegateCommand ToggleShowMemoryUsageCommand { get; private set; }

        public DelegateCommand AboutCommand { get; private set; }

        public DelegateCommand<string> ChooseEmailSuggestCommand => _chooseEmailSuggestCommand ?? (_chooseEmailSuggestCommand = new DelegateCommand<string>(OnChooseEmail));

        public DelegateCommand<string> DeleteEmailSuggestCommand => _deleteEmailSuggestCommand ?? (_deleteEmailSuggestCommand = new DelegateCommand<string>(OnDeleteEmailSuggest));

        private void OnChooseEmail(string email)
        {
            // Goes through the Email setter, so choosing a stored suggestion also forces
            // isRememberMe to true and re-evaluates CanExecute.
            Email = email;
            EmailSuggestionPopup.IsOpen = false;
        }
        private async void OnDeleteEmailSuggest(string email)
        {
            // Uses an exact, case-sensitive match. When the address is not found the method does
            // nothing, and neither the list nor the database is touched.
            var index = EmailSuggestList.ToList().FindIndex(item => item.Equals(email));
            if (index > -1)
            {                
                // Removes the entry from the bound list before awaiting the SQLite delete, so the
                // popup updates at once. The popup closes only once the list becomes empty.
                EmailSuggestList.RemoveAt(index);
                await SQLiteHelper.Instance.DeleteEmailSuggestion(email);
                if(EmailSuggestList.Count == 0)
                {
                    EmailSuggestionPopup.IsOpen = false;
                }
            }            
        }

        #endregion
        private DelegateCommand _loadDataCommand;
        private DelegateCommand<string> _chooseEmailSuggestCommand;
        private DelegateCommand<string> _deleteEmailSuggestCommand;

        #region Ui Action
        private void OnLanguageSelected(LanguageOption languageOption)
        {
            // Also called directly by the SelectedLanguage setter, which already filters null;
            // this guard covers any other caller.
            if (languageOption == null) return;
        
            // Tag is the culture name resolved by Utility from the option code. The lowercase
            // code, for example "TH" becoming "th", is what the front end receives.
            var Tag = Utility.Instance.GetCultureInfoBy(languageOption.Code);
            var Code = languageOption.Code.ToLower();
        
            // Published before the culture is switched, so front-end listeners are notified even
            // if the culture change below fails.
            _ea.GetEvent<ChangeLanguageToFrontEndEvent>().Publish(Code);
        
            // Dispatcher.Invoke runs the block synchronously on the UI thread. Any exception, such
            // as an unrecognised culture tag, is swallowed; the previous language then stays
            // active and the setting is not saved.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Set Localization
                try
                {
                    TranslationManager.Instance.CurrentLanguage = new System.Globalization.CultureInfo(Tag);

                    // Save Language Setting
                    Properties.Settings.Default.LanguageTag = Tag;
                    Properties.Settings.Default.Save();
                }
                catch (Exception)
                {
    
                }
            });
        }
        #endregion

        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set
            {
                SetProperty(ref _solveNorettings, value);
            }
        }

        private bool _isEnablePrivateConnect;
        public bool isEnablePrivateConnect
        {
            get { return _isEnablePrivateConnect; }
            set { SetProperty(ref _isEnablePrivateConnect, value); }
        }
        private bool _isRememberMe;
        public bool isRememberMe
        {
            get { return _isRememberMe; }
            set { SetProperty(ref _isRememberMe, value); }
        }
        private bool _isStandaloneMode;
        public bool isStandaloneMode
        {
            get { return _isStandaloneMode; }
            set { SetProperty(ref _isStandaloneMode, value); }
        }

        private bool _showMemoryUsage;
        public bool showMemoryUsage
        {
            get { return _showMemoryUsage; }
            set { SetProperty(ref _showMemoryUsage, value); }
        }
        private ObservableCollection<string> _emailSuggestList;
        public ObservableCollection<string> EmailSuggestList
        {
            get { return _emailSuggestList; }
            set { SetProperty(ref _emailSuggestList, value); }
        }
        private PrivateConnectSentEvent _privateConnectEvent;
        private SubscriptionToken _privateConnectToken;
        /// <summary>
        /// Dependencies come from Prism's container. RealmManager is created per instance and later
        /// holds the logged-in staff record.
        /// </summary>
        public LoginViewModel(IRegionManager regionManager, IEventAggregator ea, IShopsRepository repository, IDialogService dialogService)
        {
            _ea = ea;
            _regionManager = regionManager;
            _repository = repository;
            _dialogService = dialogService;
            _realmManager = new RealmManager();

            KeyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler);
            // OnCanLoginExcute is the CanExecute predicate. Every setter that affects validity
            // calls RaiseCanExecuteChanged, so the button enable state follows the fields and the
            // lockout.
            LoginCommand = new DelegateCommand(OnNormalLogin, OnCanLoginExcute);
            // Wraps the async demo login. DelegateCommand does not await the lambda, so exceptions
            // escaping OnDemoLoginAsync are not observed here.
            DemoLoginCommand = new DelegateCommand(async () => await OnDemoLoginAsync());
            ForgotPasswordCommand = new DelegateCommand(OnForgotPassword);
            RegisterCommand = new DelegateCommand(OnRegister);
            OpenEcommerceCommand = new DelegateCommand(OnOpenEcommerce);
            EnableDevModeCommand = new DelegateCommand(OnEnableDevMode);
            EnablePrivateModeCommand = new DelegateCommand(OnEnablePrivateMode);
            CloseCommand = new DelegateCommand(OnClose);
            OpenManualCommand = new DelegateCommand(OnOpenManual);
            OpenAccessoryCommand = new DelegateCommand(OnOpenAccessory);
            OpenContactCommand = new DelegateCommand(OnOpenContact);
            CheckUpdateCommand = new DelegateCommand(OnCheckUpdate);
            ManageMACommand = new DelegateCommand(OnManageMA);
            PrintJobLogsCommand = new DelegateCommand(OnPrintJobLogs);
            SendDebugCommand = new DelegateCommand(OnSendDebugFileToDevelop);
            OpenLocalWebServerSettingCommand = new DelegateCommand(OnOpenLocalWebServerSetting);
            ToggleShowMemoryUsageCommand = new DelegateCommand(OnToggleShowMemoryUsage);
            AboutCommand = new DelegateCommand(OnOpenAbout);

            // Cached once so that the Subscribe in OnNavigatedTo and the Unsubscribe in
            // OnNavigatedFrom act on the same event object.
            _privateConnectEvent = _ea.GetEvent<PrivateConnectSentEvent>();

            // Version 
            Version = Utility.Instance.Version;

            // Initialize login failure prevention
            InitializeLoginFailurePrevention();

            // Restore the persisted memory usage display setting
            try
            {
                // Restores the persisted memory-usage flag. Any failure, or missing extra
                // settings, leaves showMemoryUsage at its default of false.
                var settings = Utility.Instance.SolveNorettings;
                if (settings?.ExtraSettingsObj != null)
                    showMemoryUsage = settings.ExtraSettingsObj.showMemoryUsage;
            }
            catch (Exception) { }

            // The options must be filled before OnNavigatedTo picks SelectedLanguage from them by
            // code.
            LanguageOptions = new ObservableCollection<LanguageOption>(Utility.Instance.DefaultLanguageOptions());
            isDev = false;

        }

        #region Functions

        /// <summary>
        /// Runs via LoadDataCommand. It reads cached settings first, then the SQLite suggestion
        /// list, and wraps both in the loading indicator. Any failure hides the indicator and shows
        /// the exception message.
        /// </summary>
        private async void OnLoadData()
        {
            try
            {
                ShowLoading();

                #region Load Settings 
                SolveNorettings = Utility.Instance.SolveNorettings;
                isEnablePrivateConnect = SolveNorettings.isEnablePrivateConnect;
                // This value is overwritten a few lines below. After the load, remember-me
                // reflects only whether the current Email already appears in the stored
                // suggestions.
                isRememberMe = SolveNorettings.isRememberMe;
                #endregion

                #region Load list Email Suggestion
                var eMailSuggestion = await SQLiteHelper.Instance.GetEmailSuggestionAllAsync();
                EmailSuggestList = new ObservableCollection<string>(eMailSuggestion);
                var isOldEmailData = EmailSuggestList.Where(item => item.Equals(Email)).FirstOrDefault();
                // For example, with Email still empty and no empty entry stored, isRememberMe ends
                // as false even if the saved setting was true.
                isRememberMe = isOldEmailData != null;
                #endregion

                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        private async void KeyDownEventHandler(KeyEventArgs e)
        {
            // Only the Enter key is handled; every other key passes through untouched.
            if (e.Key == Key.Return)
            {
                LogLogin(string.Format(
                    "KeyDown Enter | Email='{0}' EmailLen={1} PwdLen={2} isEnableModeAdmin={3} IsLoginLocked={4}",
                    Email, Email == null ? 0 : Email.Length, Password == null ? 0 : Password.Length, isEnableModeAdmin, IsLoginLocked));
                // Check email format only for non-admin mode
                if (!isEnableModeAdmin && !string.IsNullOrWhiteSpace(Email) && !IsValidEmail(Email))
                {
                    LogLogin("KeyDown Enter rejected: invalid email format");
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "Username must be in email format (e.g., user@example.com)");
                    return;
                }

                // Pressing Enter gives the same result as clicking the button. It goes through the
                // CanExecute check, so a locked or invalid form only writes a log line and does
                // not log in.
                if (OnCanLoginExcute())
                {
                    LogLogin("KeyDown Enter validation passed -> OnNormalLogin");
                    OnNormalLogin();
                }
                else
                {
                    LogLogin("KeyDown Enter validation failed -> abort (button disabled)");
                }
            }
        }

        private async Task OnDemoLoginAsync()
        {
            // Assigns the fields through their setters, then calls OnLoginAsync directly rather
            // than through LoginCommand, so CanExecute and the email format check in OnNormalLogin
            // are not consulted.
            LogLogin("OnDemoLoginAsync invoked -> using demo credentials");
            Email = "demo01@vendor.example";
            Password = "DEMO_PASSWORD";

            await OnLoginAsync();
            // Sent after OnLoginAsync returns, which also happens after a failed attempt because
            // OnLoginAsync catches its own exceptions.
            SendTrackAnlytics("DemoLogin");
        }

        private bool isValidate()
        {
            return (!string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Password) && IsValidEmail(Email)) || isEnableModeAdmin;
        }

        private bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            try
            {
                var r = new Regex(@"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$");
                return r.IsMatch(email);
            }
            catch
            {
                return false;
            }
        }

        private bool OnCanLoginExcute()
        {
            // Disables login while the lockout is active, even when the fields are valid.
            return isValidate() && !IsLoginLocked;
        }

        // ===== Login Failure Prevention Methods =====

        private void InitializeLoginFailurePrevention()
        {
            // Sets the same values as ResetLoginFailures but does not raise CanExecuteChanged,
            // which is not needed because the constructor calls this before any binding exists.
            _loginFailureCount = 0;
            IsLoginLocked = false;
            CountdownSeconds = 0;
            LoginButtonText = "Login";
            _lastFailedLoginTime = DateTime.MinValue;
        }

        /// <summary>
        /// A new timer is created on each call, after any running lockout timer is stopped.
        /// </summary>
        private void StartLockoutTimer()
        {
            // The flag and the count are set before the old timer is stopped. The button text is
            // left unchanged until the first tick, which displays 89; it does not display 90.
            IsLoginLocked = true;
            CountdownSeconds = 90; // 1 minute 30 seconds
            StopLockoutTimer();

            _lockoutTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            // DispatcherTimer ticks on the UI thread, so the bound properties can be changed
            // directly. After 90 ticks the count reaches 0, and the timer stops and clears the
            // failure state.
            _lockoutTimer.Tick += (sender, e) =>
            {
                CountdownSeconds--;
                LoginButtonText = $"{"Wait".Translate()} {CountdownSeconds} sec";

                if (CountdownSeconds <= 0)
                {
                    StopLockoutTimer();
                    ResetLoginFailures();
                }
            };

            _lockoutTimer.Start();
        }

        private void StopLockoutTimer()
        {
            // Dropping the reference makes a second call a no-op. The tick handler stays attached
            // only to the discarded, stopped timer.
            if (_lockoutTimer != null)
            {
                _lockoutTimer.Stop();
                _lockoutTimer = null;
            }
        }

        private void ResetLoginFailures()
        {
            _loginFailureCount = 0;
            IsLoginLocked = false;
            CountdownSeconds = 0;
            LoginButtonText = "Login";
            LoginCommand.RaiseCanExecuteChanged();
        }

        private void HandleLoginFailure()
        {
            // Trace: the first and second failures only increment the count. The third reaches 3
            // and starts the 90-second lockout. Because ResetLoginFailures sets the count to 0
            // when the lockout ends, the next lockout again needs three new failures.
            _loginFailureCount++;
            _lastFailedLoginTime = DateTime.Now;

            // Check if max attempts reached
            if (_loginFailureCount >= 3)
            {
                StartLockoutTimer();
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        private void HandleLoginSuccess()
        {
            // Stops the timer before resetting, so a countdown in progress cannot tick again and
            // overwrite the restored "Login" text.
            StopLockoutTimer();
            ResetLoginFailures();
        }

        private async void OnNormalLogin()
        {
            // The log line includes the email, the mode and the lockout state, but only the
            // password length appears elsewhere; the password itself is never logged.
            LogLogin(string.Format(
                "OnNormalLogin start | Email='{0}' isEnableModeAdmin={1} EmailValid={2} FailureCount={3} IsLoginLocked={4}",
                Email, isEnableModeAdmin, IsValidEmail(Email), _loginFailureCount, IsLoginLocked));

            // Check email format for non-admin mode
            if (!isEnableModeAdmin && !string.IsNullOrWhiteSpace(Email) && !IsValidEmail(Email))
            {
                LogLogin("OnNormalLogin abort: invalid email format");
                await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "Username must be in email format (e.g., user@example.com)");
                return;
            }

            // Proceed with normal login
            await OnLoginAsync();
            LogLogin("OnNormalLogin returned from OnLoginAsync");
            // Like the demo path, this records the event whether or not the login succeeded.
            SendTrackAnlytics("NormalLogin");
        }

        // Diagnostic logger via Serilog.
        // Use for tracing freeze / lock-while-loading issues on production machines.
        private static void LogLogin(string message)
        {
            // Any exception thrown by the logger is swallowed, so diagnostic logging can never
            // interrupt the login flow.
            try { Log.Information("[LOGIN] " + message); } catch { }
        }

        /// <summary>
        /// This is async void, so callers continue immediately. The OnLoginAsync callers return
        /// right after calling it, and the callback runs later once the dialog closes.
        /// </summary>
        private async void ShowConfirmDialog(string title, string content, string confirmText, Action<bool> callback)
        {
            try
            {
                var dialog = new CustomConfirmDialogView
                {
                    DataContext = new CustomConfirmDialogViewModel
                    {
                        HeaderText = title,
                        ContentText = content,
                        YesTextButton = confirmText,
                        NoTextButton = "ปิด",
                        isSwicthPositionBtn = true
                    }
                };
                // A close request is issued before Show because DialogHost.Show fails when the
                // host already has an open dialog.
                DialogHost.CloseDialogCommand.Execute(null, null);
                var result = await DialogHost.Show((object)dialog, LOGIN_DIALOG_HOST);

                // The callback receives true only when the dialog returns the boolean true; null
                // or any other result counts as false. If an exception occurs, the callback is
                // never invoked.
                callback?.Invoke(result is bool confirmed && confirmed);
            }
            catch (Exception)
            {
                // Handle exception silently
            }
        }

        // Login asynchronous!!!
        private async Task OnLoginAsync()
        {
            // The stopwatch only timestamps the log lines (t+ms) so slow steps can be located. It
            // does not affect control flow.
            var sw = Stopwatch.StartNew();
            var baseUrlForLog = "(unknown)";
            // The base URL is looked up only for logging. Its failure is logged and ignored so it
            // cannot abort the login.
            try { baseUrlForLog = Utility.Instance.GetBaseURL(); }
            catch (Exception ex) { LogLogin("GetBaseURL threw: " + ex.Message); }

            LogLogin(
                $"==== OnLoginAsync START ==== Email='{Email}' " +
                $"Mode={(isEnableModeAdmin ? "ADMIN" : "USER")} " +
                $"PrivateConnect={(SolveNorettings != null ? SolveNorettings.isEnablePrivateConnect.ToString() : "null")} " +
                $"BaseURL='{baseUrlForLog}' Version='{Version}' Timeout={(_repository?.GetType().Name)}.DefaultTimeout");

            try
            {
                ShowLoading();
                LogLogin($"ShowLoading() set isLoading=true [t+{sw.ElapsedMilliseconds}ms]");

                // This placeholder is replaced by exactly one of the two repository calls below;
                // the early returns exit before it is read.
                var responseLogin = new InfoResponse<Staff>();

                // UI action
                LogLogin($"-> ClearDataLogoutAsync... [t+{sw.ElapsedMilliseconds}ms]");
                // Runs before either credential check or repository call, so it happens even when
                // the attempt then returns early or fails.
                await Utility.Instance.ClearDataLogoutAsync();
                LogLogin($"<- ClearDataLogoutAsync done [t+{sw.ElapsedMilliseconds}ms]");

                if (isEnableModeAdmin)
                {
                    // Admin login needs Email together with EmailAdmin and PasswordAdmin; the
                    // user-mode Password field is ignored here.
                    if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(EmailAdmin) || string.IsNullOrWhiteSpace(PasswordAdmin))
                    {
                        LogLogin($"!! ADMIN early-return: EmailEmpty={string.IsNullOrWhiteSpace(Email)} EmailAdminEmpty={string.IsNullOrWhiteSpace(EmailAdmin)} PasswordAdminEmpty={string.IsNullOrWhiteSpace(PasswordAdmin)} [t+{sw.ElapsedMilliseconds}ms]");
                        HideLoading();
                        return;
                    }
                    LogLogin($"-> LoginForAdminAsync... [t+{sw.ElapsedMilliseconds}ms]");
                    responseLogin = await _repository.LoginForAdminAsync(Email, EmailAdmin, PasswordAdmin);
                    LogLogin($"<- LoginForAdminAsync returned [t+{sw.ElapsedMilliseconds}ms] success={responseLogin?.success} errorCode={responseLogin?.errorCode} message='{responseLogin?.message}' hasToken={!string.IsNullOrWhiteSpace(responseLogin?.token)} shopCount={responseLogin?.shop?.Count ?? -1}");
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
                    {
                        LogLogin($"!! USER early-return without HideLoading: EmailEmpty={string.IsNullOrWhiteSpace(Email)} PasswordEmpty={string.IsNullOrWhiteSpace(Password)} [t+{sw.ElapsedMilliseconds}ms]");
                        return;
                    }
                    LogLogin($"-> LoginAsync... [t+{sw.ElapsedMilliseconds}ms]");
                    responseLogin = await _repository.LoginAsync(Email, Password);
                    LogLogin($"<- LoginAsync returned [t+{sw.ElapsedMilliseconds}ms] success={responseLogin?.success} errorCode={responseLogin?.errorCode} message='{responseLogin?.message}' hasToken={!string.IsNullOrWhiteSpace(responseLogin?.token)} shopCount={responseLogin?.shop?.Count ?? -1}");
                }

                // Check for 406 error (service expired) - Handle directly with Dialog
                if (responseLogin.errorCode == 406)
                {
                    // Handled before anything is persisted, so no token, hash or admin flag is
                    // saved. Confirming the dialog opens the renewal page in the browser, and the
                    // failure counter is not touched.
                    LogLogin($"Response 406 (subscription expired) -> renewal dialog [t+{sw.ElapsedMilliseconds}ms]");
                    HideLoading();
                    ShowConfirmDialog("กรุณาต่ออายุแพคเกจ", responseLogin.message, "ต่ออายุ",
                        result => {
                            LogLogin($"406 dialog result: confirm={result}");
                            if (result)
                            {
                                Utility.OpenUrl("https://go.vendor.example/confirm/payment");
                            }
                        });
                    return;
                }

                if (responseLogin.errorCode == 400)
                {
                    // Like 406, this returns before any persistence and does not count toward
                    // lockout. Confirming sends the diagnostic file.
                    LogLogin($"Response 400 (bad request) -> debug-send dialog [t+{sw.ElapsedMilliseconds}ms]");
                    HideLoading();
                    ShowConfirmDialog("ข้อมูลไม่ถูกต้อง (400)", "กดส่งข้อมูลเพื่อให้เจ้าหน้าที่ ทำการวิเคราะห์ปัญหา", "ส่งข้อมูล",
                        result => {
                            LogLogin($"400 dialog result: confirm={result}");
                            if (result) Utility.Instance.SendDebugFileToDevelop();
                        });
                    return;
                }

                // Save isEnableModeAdmin so the "stay in admin mode after offline" feature works
                Settings.Default.isEnableModeAdmin = isEnableModeAdmin;
                // Saved before the token, so this flag is persisted as soon as the response clears
                // the 406 and 400 checks. The catch block resets it to false.
                Settings.Default.Save();
                LogLogin($"Settings.isEnableModeAdmin={isEnableModeAdmin} saved [t+{sw.ElapsedMilliseconds}ms]");

                // Hash password
                string token = responseLogin.token;
                // The hash is stored for the offline fallback. EnhancedHashPassword pre-hashes the
                // input before bcrypt, so only EnhancedVerify, used in the catch block, can check
                // it.
                string hashPassword = string.Empty;
                try
                {
                    hashPassword = BCrypt.Net.BCrypt.EnhancedHashPassword(Password.ValueOrDefault());
                    LogLogin($"BCrypt.EnhancedHashPassword OK (len={hashPassword?.Length}) [t+{sw.ElapsedMilliseconds}ms]");
                }
                catch (FileLoadException) // This error occurs if BCrypt.Net-Next is restricted from running
                {
                    // When the library fails to load, hashPassword stays empty and login continues
                    // without a usable offline hash.
                    Log.Warning("BCrypt.Net-Next library blocked by Application Control policy.");
                    LogLogin("!! BCrypt blocked by AppLocker (FileLoadException)");
                }

                // !!! Set token store in local db
                await Utility.Instance.SetTokenAsync(token: token,
                                                     token_expired_at: responseLogin.token_expired_at,
                                                     refresh_token: responseLogin.refresh_token,
                                                     refresh_token_expired_at: responseLogin.refresh_token_expired_at);
                // The email and the hash are stored after the tokens, and both are written before
                // any navigation happens.
                await Utility.Instance.SetDataLoginAsync(email: Email,
                                                          password: hashPassword);
                LogLogin($"SetTokenAsync + SetDataLoginAsync done [t+{sw.ElapsedMilliseconds}ms] tokenLen={(token == null ? 0 : token.Length)} expiredAt={responseLogin.token_expired_at} refreshLen={(responseLogin.refresh_token == null ? 0 : responseLogin.refresh_token.Length)}");

                // Find old Email
                var oldEmail = EmailSuggestList.Where(item => item.Equals(Email)).FirstOrDefault();
                // Brings the suggestion list in line with remember-me. For example, a new address
                // with remember-me on is added to the bound list and to SQLite. A stored address
                // with remember-me off is removed from both. Otherwise nothing changes.
                if (isRememberMe)
                {
                    if (oldEmail == null)
                    {
                        // Save Email to DatabaseAdd 
                        EmailSuggestList.Add(Email);
                        await SQLiteHelper.Instance.AddEmailSuggestion(Email);
                    }
                }
                else
                {
                    if (oldEmail != null)
                    {
                        // Remove Email
                        EmailSuggestList.Remove(oldEmail);
                        await SQLiteHelper.Instance.DeleteEmailSuggestion(oldEmail);
                    }
                }

                // Staff have to be one only 
                var staff = responseLogin.data;
                // Uses null-conditional access for logging only. The StaffInfo line below
                // dereferences staff directly.
                LogLogin($"Staff data: code='{staff?.code}' name='{staff?.firstname} {staff?.lastname}' phone='{staff?.phonenumber}' _id='{staff?._id}'");
                // Builds a label of the form "code first last [phone]", for example "S01 Ann Lee
                // [0812345678]". It feeds the error-tracking context set below.
                Utility.Instance.StaffInfo = staff.code + " " + staff.firstname + " " + staff.lastname + " [" + staff.phonenumber + "]";
                if (staff != null)
                {
                    // The local staff store is always cleared on a new login, but in admin mode
                    // the staff record is not stored, so no staff record remains.
                    _realmManager.ClearAllStaff();
                    if (!isEnableModeAdmin) _realmManager.SetStaff(staff);
                }

                // Success - Reset login failures and stop timers
                HandleLoginSuccess();
                LogLogin($"HandleLoginSuccess: failures reset [t+{sw.ElapsedMilliseconds}ms]");

                // Set user context for error tracking
                App.SetSentryUserContext(Email, null, null, Utility.Instance.StaffInfo);
                // The AppCenter user id is set in its own try block. A failure is logged and does
                // not stop navigation.
                try
                {
                    Microsoft.AppCenter.AppCenter.SetUserId(Email);
                }
                catch (Exception cex)
                {
                    LogLogin("AppCenter.SetUserId failed: " + cex.Message);
                }


                // Check the shop condition
                if (responseLogin.shop.Count == 1)
                {
                    // A single shop skips branch selection. The branch is selected on the server,
                    // the registers are loaded, and the local databases are switched to that shop.
                    LogLogin($"Shop count = 1 ('{responseLogin.shop[0]?.name}' branch='{responseLogin.shop[0]?.branch}' dbname='{responseLogin.shop[0]?.dbname}') -> SetSelectBranch [t+{sw.ElapsedMilliseconds}ms]");
                    // Call set branch
                    await _repository.SetSelectBranchAsync(responseLogin.data._id, responseLogin.shop[0]._id, token);
                    Utility.Instance.ShopInfo = responseLogin.shop[0].name + " (" + responseLogin.shop[0].branch + ") [" + responseLogin.shop[0].telephone + "]";

                    LogLogin($"-> LoadCashRegisterAsync... [t+{sw.ElapsedMilliseconds}ms]");
                    var cashRegisterList = await _repository.LoadCashRegisterAsync(token);
                    LogLogin($"<- LoadCashRegisterAsync returned count={cashRegisterList?.Count} [t+{sw.ElapsedMilliseconds}ms]");

                    
                    // The db name is saved first, and then the three helpers reopen on the same
                    // name, so later data access uses the selected shop's databases.
                    await Utility.Instance.SetDbNameAsync(responseLogin.shop[0].dbname);

                    PauseSaleHelper.Instance.ReOpenDB(responseLogin.shop[0].dbname);
                    TransactionHelper.Instance.ReOpenDB(responseLogin.shop[0].dbname);
                    SQLiteHelper.InstanceCustoms.ReOpenDB(responseLogin.shop[0].dbname);
                    LogLogin($"DB switched to dbname='{responseLogin.shop[0].dbname}' [t+{sw.ElapsedMilliseconds}ms]");

                    // Update Sentry context with shop/branch after successful login
                    App.SetSentryUserContext(Email, responseLogin.shop[0].dbname, Utility.Instance.ShopInfo, null);

                    // Zero registers clears any saved selection so that the dashboard does not use
                    // a register from a previous shop. The whole settings row is written back
                    // through SQLite.
                    if (cashRegisterList.Count == 0)
                    {
                        LogLogin("CashRegister=0 -> navigate DashboardView");
                        // Clear if no cash registers
                        SolveNorettings solveNorettings = Utility.Instance.SolveNorettings;
                        solveNorettings.SelectedCashRegister = "";
                        await SQLiteHelper.Instance.Update(solveNorettings);

                        var navigationParameters = new NavigationParameters();
                        navigationParameters.Add("isReloadData", true);
                        _regionManager.RequestNavigate("ContentRegion", nameof(DashboardView), navigationParameters);
                    }
                    else if (cashRegisterList.Count == 1)
                    {
                        // Exactly one register is serialized and saved as the selection, so the
                        // dashboard opens with it already chosen.
                        LogLogin("CashRegister=1 -> auto-select + navigate DashboardView");
                        // Keep SelectedCashRegister
                        var selected = Utility.Instance.SerializeObject(cashRegisterList[0]);
                        SolveNorettings solveNorettings = Utility.Instance.SolveNorettings;
                        solveNorettings.SelectedCashRegister = selected;
                        await SQLiteHelper.Instance.Update(solveNorettings);

                        var navigationParameters = new NavigationParameters();
                        navigationParameters.Add("isReloadData", true);
                        _regionManager.RequestNavigate("ContentRegion", nameof(DashboardView), navigationParameters);

                    }
                    else
                    {
                        // Two or more registers are passed to CashRegisterView so the user can
                        // choose; the saved selection is left untouched.
                        LogLogin($"CashRegister={cashRegisterList.Count} -> navigate CashRegisterView");
                        NavigationParameters navigationParameters = new NavigationParameters();
                        navigationParameters.Add("CashRegisterList", cashRegisterList);
                        _regionManager.RequestNavigate("ContentRegion", nameof(CashRegisterView), navigationParameters);
                    }
                    cashRegisterList = null;
                }
                else
                {
                    // Any shop count other than 1 goes to BranchView. It receives the staff
                    // record, the shop list and fromPage "LoginView" so it can continue the login
                    // there.
                    LogLogin($"Shop count = {responseLogin.shop?.Count} -> navigate BranchView");
                    NavigationParameters navigationParameters = new NavigationParameters();
                    navigationParameters.Add("StaffData", responseLogin.data);
                    navigationParameters.Add("ShopList", responseLogin.shop);
                    navigationParameters.Add("fromPage", "LoginView");
                    _regionManager.RequestNavigate("ContentRegion", nameof(BranchView), navigationParameters);
                }
                // RequestNavigate has already been issued, so the spinner is cleared as the new
                // view takes over the region.
                HideLoading();

                sw.Stop();
                LogLogin($"==== OnLoginAsync SUCCESS END ==== total={sw.ElapsedMilliseconds}ms");
                responseLogin = null;
                token = null;
                hashPassword = null;
            }
            catch (Exception ex)
            {
                sw.Stop();
                LogLogin($"!! Exception caught at [t+{sw.ElapsedMilliseconds}ms] type={ex.GetType().FullName}");
                Log.Error(ex, "[LOGIN] OnLoginAsync exception | Type={Type} Msg='{Msg}' InnerType={ITy} InnerMsg='{IMsg}'",
                    ex.GetType().FullName, ex.Message, ex.InnerException?.GetType().FullName, ex.InnerException?.Message);
                HideLoading();
                // A failed attempt must not leave admin mode persisted, because the saved flag is
                // what keeps admin mode after going offline.
                Settings.Default.isEnableModeAdmin = false;
                Settings.Default.Save();

                // กรณี Private Connect หรือ Admin Mode ใช้ Normal Dialog
                if (SolveNorettings.isEnablePrivateConnect || isEnableModeAdmin)
                {
                    // In private-connect or admin mode, the exception message is shown as the
                    // dialog title with empty content. The failure is counted, and the offline
                    // path is never tried.
                    LogLogin($"Private/Admin path -> show alert: '{ex.Message}'");
                    await Utility.Instance.ShowAlertDialogAsync(ex.Message, "");
                    HandleLoginFailure(); // Track failure for lockout logic
                    return;
                }

                // Server rejections appear to arrive as exceptions whose message is the JSON
                // response body. This flag separates them from connection errors.
                bool isServerResponse = false;
                try
                {
                    LogLogin($"-> Try parse ex.Message as server error JSON (len={(ex.Message == null ? -1 : ex.Message.Length)})");
                    // For example, a message holding a JSON body with success 0 is treated as a
                    // server rejection. A plain network error text either throws here or yields no
                    // matching object, and falls through to the offline check.
                    var infoResposne = Utility.Instance.DeserializeObject<InfoResponse<Staff>>(ex.Message);
                    LogLogin($"<- Parse done: result={(infoResposne == null ? "null" : "obj")} success={infoResposne?.success} message='{infoResposne?.message}'");
                    if (infoResposne is not null && infoResposne.success == 0)
                    {
                        // A server rejection counts toward the three-failure lockout and shows the
                        // server's message under the common error title.
                        LogLogin($"Server-side login failure -> show alert '{infoResposne.message}'");
                        HandleLoginFailure();
                        await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), infoResposne.message);
                        isServerResponse = true;
                    } else {
                        LogLogin("!! Parsed but result null or success!=0 -> falling through to offline path");
                    }
                }
                catch (Exception parseEx)
                {
                    LogLogin($"!! DeserializeObject threw -> offline path: type={parseEx.GetType().FullName} msg='{parseEx.Message}'");
                }

                if (isServerResponse) return;

                // Offline fall-back path (server unreachable).
                // Allow offline entry only when we have a previously-cached email + BCrypt hash
                // AND the typed password matches. Anything short of that -> show error.
                var offlinePosSettings = SolveNorettings;
                // Reads the cached email and hash from the settings object loaded by OnLoadData or
                // refreshed by the private-connect handler.
                var offlineEmail    = offlinePosSettings.Email;
                var offlineHash     = offlinePosSettings.Password;
                LogLogin($"Offline path: emailOfflineEmpty={string.IsNullOrWhiteSpace(offlineEmail)} hashEmpty={string.IsNullOrWhiteSpace(offlineHash)} emailMatch={(Email != null && Email.Equals(offlineEmail))}");

                // BCrypt.Net-Next can throw "Access denied by Application Control policy" on
                // policy-restricted desktops — handle it with a dedicated alert
                // instead of the raw OS policy message.
                bool verified = false;
                try
                {
                    // The short-circuit skips bcrypt when no hash is stored, so verified stays
                    // false without calling the library.
                    verified = !string.IsNullOrWhiteSpace(offlineHash)
                               && BCrypt.Net.BCrypt.EnhancedVerify(Password.ValueOrDefault(), offlineHash);
                    LogLogin($"BCrypt offline verify result: {verified}");
                }
                catch (FileLoadException blEx)
                {
                    // If the library cannot load, a dedicated alert is shown instead of the OS
                    // message. This case is not counted as a login failure.
                    Log.Warning("BCrypt.Net-Next library blocked by Application Control policy.");
                    LogLogin("!! BCrypt blocked offline (FileLoadException): " + blEx.Message);
                    await Utility.Instance.ShowAlertDialogAsync(
                        "DialogConfirmErrorCommonTitle".Translate(),
                        "ไม่สามารถเข้าสู่ระบบแบบออฟไลน์ได้ เนื่องจากนโยบายความปลอดภัยของ Windows บล็อกไลบรารีที่จำเป็น กรุณาติดต่อผู้ดูแลระบบ");
                    HideLoading();
                    return;
                }

                // Offline entry needs all three: a non-empty cached email, an exact,
                // case-sensitive match with the typed Email, and a hash that verifies against the
                // typed password.
                if (!string.IsNullOrWhiteSpace(offlineEmail) &&
                    Email.Equals(offlineEmail) &&
                    verified)
                {
                    LogLogin("Offline login conditions met -> show offline-mode dialog");

                    try
                    {
                        var offlineDialog = new CustomAlertDialogView
                        {
                            DataContext = new CustomAlertDialogViewModel
                            {
                                HeaderText = "DialogConfirmErrorCommonTitle".Translate(),
                                ContentText = "เข้าสู่การขายแบบออฟไลน์ และใช้ข้อมูลการตั้งค่าล่าสุด",
                                OKTextButton = "ตกลง"
                            }
                        };
                        // Before showing the offline notice, any open dialog is closed, for the
                        // same reason as in ShowConfirmDialog.
                        DialogHost.CloseDialogCommand.Execute(null, null);
                        var result = await DialogHost.Show(offlineDialog, LOGIN_DIALOG_HOST);
                        LogLogin($"Offline dialog result: confirm={result}");
                        // Only an explicit true result enters offline mode. It clears failures and
                        // opens the dashboard without new tokens. Dismissing the dialog any other
                        // way leaves the user on the login view, and no failure is counted.
                        if (result is bool confirmed && confirmed)
                        {
                            LogLogin("Offline login confirmed -> navigate DashboardView");
                            HandleLoginSuccess();

                            var navigationParameters = new NavigationParameters();
                            navigationParameters.Add("isReloadData", true);
                            _regionManager.RequestNavigate("ContentRegion", nameof(DashboardView), navigationParameters);
                        }
                    }
                    catch (Exception dlgEx)
                    {
                        Log.Error(dlgEx, "[LOGIN] Offline dialog threw | Type={Type} Msg='{Msg}'", dlgEx.GetType().FullName, dlgEx.Message);
                    }
                }
                else
                {
                    // Any unmet offline condition counts as a failure and shows the exception
                    // message. The generic connection text is used only when the message is null.
                    LogLogin($"Offline login REJECTED (offlineEmpty={string.IsNullOrWhiteSpace(offlineEmail)} emailMatch={(Email != null && Email.Equals(offlineEmail))} verified={verified}) -> show error dialog");
                    HandleLoginFailure();
                    if (ex.Message!=null) await Utility.Instance.ShowAlertDialogAsync(ex.Message);
                    else
                    {
                        LogLogin("ex.Message was null -> generic connection error");
                        await Utility.Instance.ShowAlertDialogAsync("Connection error, please check your internet connection");
                    }
                }
            }
        }

        private void OnForgotPassword()
        {
            // Opens the password-reset page in the browser and records the action in analytics.
            Utility.OpenUrl($"https://www.vendor.example/forgot/password/request");
            SendTrackAnlytics("ForgotPassword");
        }

        private void OnRegister()
        {
            Utility.OpenUrl($"https://www.vendor.example/register");
            SendTrackAnlytics("Register");
        }

        private void OnOpenEcommerce()
        {
            Utility.OpenUrl($"https://shop.vendor.example");
            SendTrackAnlytics("ECommerce");
        }

        private void OnEnableDevMode()
        {
            // Trace: a run of taps each 250 ms or less apart counts 1 to 7. On the seventh, dev
            // mode turns on and the counter restarts. A gap over 250 ms resets the counter to 0
            // before the current tap is counted.
            var last = DateTime.Now.Millisecond - _lastKeystroke;
            if (last > 250) countEnableDevMode = 0;
            countEnableDevMode++;
            if (countEnableDevMode == 7)
            {
                isDev = true;
                countEnableDevMode = 0;
                SendTrackAnlytics("EnableDevMode");
            }
            _lastKeystroke = DateTime.Now.Millisecond;
        }
        private void OnEnablePrivateMode()
        {
            // Same seven-tap rule as dev mode. It opens the admin menu and shares _lastKeystroke,
            // so taps on both triggers interleave in one timing chain.
            var last = DateTime.Now.Millisecond - _lastKeystroke;
            if (last > 250) countEnablePrivateMode = 0;
            countEnablePrivateMode++;
            if (countEnablePrivateMode == 7)
            {
                countEnablePrivateMode = 0;

                OnOpenMenuForAdmin();
                SendTrackAnlytics("EnableDevMode");
            }
            _lastKeystroke = DateTime.Now.Millisecond;
        }

        private void OnClose()
        {
            // Shuts down the whole application, not only this view.
            Application.Current.Shutdown();
        }

        private void OnOpenMenuForAdmin()
        {
            // Publishes the "MenuForAdmin" message on MessageSentEvent; the screen does not change
            // until a subscriber reacts.
            _ea.GetEvent<MessageSentEvent>().Publish("MenuForAdmin");
            SendTrackAnlytics("MenuForAdmin");
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        private void ClearDataAll()
        {
            // Goes through the setters, so CanExecute is re-evaluated; Email's remember-me check
            // does not run for an empty value.
            Email = "";
            Password = "";

        }

        private void OnOpenManual()
        {
            Utility.OpenUrl($"https://www.vendor.example/started");
            SendTrackAnlytics("Document");
        }

        private void OnOpenAccessory()
        {
            Utility.OpenUrl($"https://www.vendor.example/accessory");
            SendTrackAnlytics("Accessory");
        }

        private void OnOpenContact()
        {
            Utility.OpenUrl($"https://www.vendor.example/aboutus");
            SendTrackAnlytics("Contact");
        }

        private void OnCheckUpdate()
        {
            // Publishes "CheckVersionUpdateAll" on MessageSentEvent; the actual update check is
            // left to whichever subscriber handles it.
            _ea.GetEvent<MessageSentEvent>().Publish("CheckVersionUpdateAll");
            SendTrackAnlytics("CheckVersionUpdate");
        }

        private void OnManageMA()
        {
            // Publishes "ManageMA" on MessageSentEvent. Unlike the neighbouring handlers, it sends
            // no analytics event.
            _ea.GetEvent<MessageSentEvent>().Publish("ManageMA");
        }

        private void OnPrintJobLogs()
        {
            // Opens the print job history through the dialog service with a callback that ignores
            // the result.
            _dialogService.ShowDialogSafe(nameof(PrintJobHistoryView), null, r => { });
        }

        private void OnSendDebugFileToDevelop()
        {
            // The debug flag is set before the prompt and stays true even if the user cancels the
            // confirmation.
            Utility.Instance.isDebugMode = true;
            Utility.Instance.ShowConfirmDialog("SendDiagnostic".Translate(), "ConfirmSendDiagnostic".Translate(), "Confirm".Translate(), "Cancel".Translate(), LOGIN_DIALOG_HOST, result => {
                if (result) Utility.Instance.SendDebugFileToDevelop();
            });
        }

        private void OnOpenLocalWebServerSetting()
        {
            _dialogService.ShowDialogSafe(nameof(LocalWebServerSettingView), null, r => { });
        }

        private async void OnToggleShowMemoryUsage()
        {
            try
            {
                var settings = Utility.Instance.SolveNorettings;
                if (settings?.ExtraSettingsObj == null) return;
                // Does nothing when the extra settings object is missing. Otherwise the bound flag
                // is flipped first and then copied into the settings object.
                showMemoryUsage = !showMemoryUsage;
                var extra = settings.ExtraSettingsObj;
                extra.showMemoryUsage = showMemoryUsage;
                settings.ExtraSettingsObj = extra; // จบ JSON กลับเข้า extraSettings
                Utility.Instance.SolveNorettings = settings;
                // Persists only the extraSettings column, after the ExtraSettingsObj assignment
                // has updated it. Subscribers are then told to refresh the memory display.
                await SQLiteHelper.Instance.UpdateField("extraSettings", settings.extraSettings);
                _ea.GetEvent<MessageSentEvent>().Publish("RefreshShowMemoryUsage");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnToggleShowMemoryUsage failed");
            }
        }

        private void OnOpenAbout()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("About");
            SendTrackAnlytics("About");
        }

        private static void SendTrackAnlytics(string eventAction)
        {
            // Every analytics event from this view uses the "LoginView" category, and the specific
            // action goes in the EventAction property.
            Analytics.TrackEvent("LoginView", new Dictionary<string, string> {
                    { "EventAction", eventAction }
                });
        }

        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("LoginView", new Dictionary<string, string> {
                    { "EventAction", "Navigate" }
                });
        }

        #endregion

        /// <summary>
        /// Tells Prism to keep this view in the region when navigating away, so the same view model
        /// is reused on return.
        /// </summary>
        public bool KeepAlive => true;

        /// <summary>
        /// True when the main window has no chrome (WindowStyle.None). False when there is no main
        /// window.
        /// </summary>
        public bool IsFullScreen => Application.Current.MainWindow is Window mainWindow ? mainWindow.WindowStyle == WindowStyle.None : false;

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            // PublisherThread runs the handler on whichever thread publishes. OnNavigatedFrom
            // unsubscribes this token, so each visit holds one subscription.
            _privateConnectToken = _privateConnectEvent.Subscribe(OnPrivateConnectStatus, ThreadOption.PublisherThread);

            // Set Language UI
            var language = TranslationManager.Instance.CurrentLanguage.Name;
            // Maps the current culture name to a language option code. For example, "ja-JP" picks
            // "JP", and any unlisted culture such as "fr-FR" falls back to "EN".
            if (language == "th-TH")
            {
                SelectedLanguage = LanguageOptions.FirstOrDefault(l => l.Code == "TH");
            }
            else if (language == "zh-CN")
            {
                SelectedLanguage = LanguageOptions.FirstOrDefault(l => l.Code == "CN");
            }
            else if (language == "ja-JP")
            {
                SelectedLanguage = LanguageOptions.FirstOrDefault(l => l.Code == "JP");
            }
            else if (language == "lo-LA")
            {
                SelectedLanguage = LanguageOptions.FirstOrDefault(l => l.Code == "LA");
            }
            else if (language == "my-MM")
            {
                SelectedLanguage = LanguageOptions.FirstOrDefault(l => l.Code == "MM");
            }
            else
            {
                SelectedLanguage = LanguageOptions.FirstOrDefault(l => l.Code == "EN");
            }

            SendTrackNavigateAnlytics();
        }

        private void OnPrivateConnectStatus(bool status)
        {
            // Reloads the settings so the view shows the new private-connect state. If Utility
            // returns the same object, SetProperty sees no change, so the explicit notification
            // below forces bindings to re-read it.
            SolveNorettings = Utility.Instance.SolveNorettings;
            RaisePropertyChanged("SolveNorettings");
            isEnablePrivateConnect = status;
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Always reuses this instance instead of creating a new view for each navigation.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Clears the typed credentials, but remember-me and the suggestion list stay as they
            // are, so a return visit starts with empty fields.
            ClearDataAll();
            _privateConnectEvent.Unsubscribe(_privateConnectToken);
        }
    }
}
