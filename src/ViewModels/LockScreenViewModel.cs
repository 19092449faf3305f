/*
 * Runs the lock-screen dialog, which stays open until someone unlocks it. Unlocking works by a
 * four-digit local PIN, by staff code plus PIN checked with BCrypt against the repository's staff
 * list, by RFID keystrokes, or by a fingerprint matched on a background polling loop. Keypad input
 * arrives through commands or PassCodeSentEvent. isServerPasscode routes it either into the
 * PassCodeList state machine driven by StatePassCode, or into the staff-code, PIN and RFID
 * buffers. Each successful unlock sets isLockScreen false on the shared
 * Utility.Instance.SolveNorettings and in SQLite, sets canCloseDialog and raises RequestClose.
 * OnDialogOpened subscribes and chooses the PIN state; OnDialogClosed stops the capture loop and
 * unsubscribes.
 */
using BCrypt.Net;
using libzkfpcsharp;
using Microsoft.AppCenter.Analytics;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Properties;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Drawing.Imaging;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using solbeto.Extensions;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;
using Application = System.Windows.Application;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using System.Windows;
using ZXing;

namespace solbeto.ViewModels
{
    public class LockScreenViewModel : BindableBase, IDialogAware
    {
        #region Fields
        private IEventAggregator _ea;
        private IRegionManager _regionManager;
        private readonly RealmManager _realmManager;

        /// <summary>
        /// Raw image buffer from the scanner, sized width times height once the device reports its
        /// dimensions in InitialFingerPrintDevice.
        /// </summary>
        private byte[] FPBuffer;
        private const int RegisterFingerCount = 3;
        /// <summary>
        /// Handle to the matching cache used by DBMatch; stays IntPtr.Zero until DBInit runs in
        /// InitialFingerPrintDevice.
        /// </summary>
        private IntPtr _templateDB = IntPtr.Zero;
        private int mfpWidth = 0;
        private int mfpHeight = 0;
        /// <summary>
        /// Token source for the capture loop, cancelled by OnDisconnect; a new one is created each
        /// time capture starts.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Running capture loop; InitialFingerPrintDevice checks it and returns early while it has
        /// not completed, so capture never starts twice.
        /// </summary>
        private Task _captureTask;
        /// <summary>
        /// Static, so it reflects whichever lock-screen instance was opened or closed last: true
        /// from OnDialogOpened until OnDialogClosed.
        /// </summary>
        public static bool IsDialogOpen { get; set; }
        #region Fingerprint
        zkfp fpInstance = new zkfp();
        int iFid = 1;
        /// <summary>
        /// Template buffer filled by AcquireFingerprint and compared against stored templates;
        /// cbCapTmp is reset to its 2048-byte capacity before every capture because the call writes
        /// the actual length back through ref.
        /// </summary>
        byte[] CapTmp = new byte[2048];
        int cbCapTmp = 2048;
        bool bIdentify = true;
        byte[][] RegisterTmps = new byte[RegisterFingerCount][];
        private SoundPlayer playerFpSuccess;
        private SoundPlayer playerFpNotFound;
        #endregion
        private bool scannable = true;
        private string _staffCode = string.Empty;
        /// <summary>
        /// Collects keypad keys typed while neither staff text box has focus, including the
        /// trailing "Enter", until SubmitServerRfidCode consumes it.
        /// </summary>
        private string RfidCode = string.Empty;
        private string _staffServerPinCode = string.Empty;
        #endregion

        #region LockScreen + ServerLockScreen timeout
        private CancellationTokenSource _cts;
        #endregion

        #region Properties
        private List<FingerPrint> _fpList;
        public event Action<BitmapImage> OnFingerprintCaptured;
        public event Action<IDialogResult> RequestClose;
        private string _title = "Lock Screen";
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public List<FingerPrint> FingerPrintsInDB
        {
            get => _fpList;
            set => SetProperty(ref _fpList, value);
        }


        // Notifies, as OnDialogOpened sets it after the view is bound: it hides "Close lock screen".
        private bool _haveParameterContext;
        public bool haveParameterContext
        {
            get => _haveParameterContext;
            set => SetProperty(ref _haveParameterContext, value);
        }
        public bool isInitial { get; set; }
        /// <summary>
        /// Page name passed in through the "InitialPage" dialog parameter and handed back by
        /// GetReturnDialogParameters, with null or empty mapped to "NativeShopPage".
        /// </summary>
        public string initialpage { get; set; }
        public int selectedTabIndex { get; set; }


        private string _titlePassCodeTextBlock;
        public string TitlePassCodeTextBlock
        {
            get => _titlePassCodeTextBlock;
            set => SetProperty(ref _titlePassCodeTextBlock, value);
        }

        /// <summary>
        /// Holds one entry per key press in local PIN mode; OnClickPassCode acts once four entries
        /// are present and always leaves the list empty afterwards.
        /// </summary>
        private ObservableCollection<string> _passCodeList = new ObservableCollection<string>();
        public ObservableCollection<string> PassCodeList
        {
            get => _passCodeList;
            set => SetProperty(ref _passCodeList, value);
        }

        /// <summary>
        /// Drives the local PIN flow. The code uses "CreateFirstPassCode", "CreateConfirmPassCode",
        /// "UnlockScreen", "ClearPassCode", and "" after an unlock.
        /// </summary>
        private string _statePassCode;
        public string StatePassCode
        {
            get => _statePassCode;
            set => SetProperty(ref _statePassCode, value);
        }

        public string StaffCode
        {
            get => _staffCode;
            set => SetProperty(ref _staffCode, value);
        }

        private string _stateStaffCode;
        public string StateStaffCode
        {
            get => _stateStaffCode;
            set => SetProperty(ref _stateStaffCode, value);
        }

        private bool _isStaffPinTextBoxFocused;
        public bool isStaffPinTextBoxFocused
        {
            get => _isStaffPinTextBoxFocused;
            set => SetProperty(ref _isStaffPinTextBoxFocused, value);
        }

        public string StaffServerPinCode
        {
            get => _staffServerPinCode;
            set => SetProperty(ref _staffServerPinCode, value);
        }

        private bool _isStaffCodeTextBoxFocused;
        public bool isStaffCodeTextBoxFocused
        {
            get => _isStaffCodeTextBoxFocused;
            set => SetProperty(ref _isStaffCodeTextBoxFocused, value);
        }

        private bool _isServerPasscode;
        /// <summary>
        /// SetProperty returns true only on a real change, so persisting to settings and SQLite
        /// happens once per change, not on every assignment.
        /// </summary>
        public bool isServerPasscode
        {
            get => _isServerPasscode;
            set
            {
                if (SetProperty(ref _isServerPasscode, value))
                {
                    UpdateIsServerPasscode(value);
                }
            }
        }

        private int _countdownTime;
        /// <summary>
        /// Changes are written to settings and SQLite; UpdateIdleCountDownInDB skips the write when
        /// the value already matches the stored setting, as it does for the constructor's initial
        /// assignment.
        /// </summary>
        public int CountdownTime
        {
            get
            {
                return _countdownTime;
            }
            set
            {
                if (SetProperty(ref _countdownTime, value))
                {
                    UpdateIdleCountDownInDB(value);
                }
            }
        }

        private string _passCode;
        public string PassCode
        {
            get => _passCode;
            set => SetProperty(ref _passCode, value);
        }

        private Staff _selectedStaff;
        public Staff SelectedStaff
        {
            get => _selectedStaff;
            set => SetProperty(ref _selectedStaff, value);
        }
        private string _passCodeFirst;
        public string PassCodeFirst
        {
            get => _passCodeFirst;
            set => SetProperty(ref _passCodeFirst, value);
        }

        private string _passCodeConfirm;
        public string PassCodeConfirm
        {
            get => _passCodeConfirm;
            set => SetProperty(ref _passCodeConfirm, value);
        }

        private bool _isOpenCancelPassCodeDialog;
        public bool isOpenCancelPassCodeDialog
        {
            get => _isOpenCancelPassCodeDialog;
            set => SetProperty(ref _isOpenCancelPassCodeDialog, value);
        }

        public bool isHaveNewVersion
        {
            get => _isHaveNewVersion;
            set => SetProperty(ref _isHaveNewVersion, value);
        }

        private bool _isHaveNewVersion;
        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }

        private bool _canCloseDialog;
        /// <summary>
        /// Returned by CanCloseDialog. Every close path sets this true before raising RequestClose,
        /// because the Prism dialog service asks CanCloseDialog before closing.
        /// </summary>
        public bool canCloseDialog
        {
            get => _canCloseDialog;
            set => SetProperty(ref _canCloseDialog, value);
        }

        private readonly IShopsRepository _repository;
        #endregion

        #region DelegateCommand
        public DelegateCommand ToggleAuthenWithServerCommand { get; private set; }
        public DelegateCommand<string> ClickPassCodeCommand { get; private set; }
        public DelegateCommand DeleteKeyPassCodeCommand { get; private set; }
        public DelegateCommand CancelPassCodeCommand { get; private set; }
        public DelegateCommand CloseDialogCommand { get; private set; }
        public DelegateCommand SubmitServerPassCodeCommand { get; private set; }
        public DelegateCommand LogoutCommand { get; private set; }
        public DelegateCommand OpenDialogCancelPassCodeCommand { get; private set; }
        public DelegateCommand CloseLockScreenViewCommand { get; private set; }
        public DelegateCommand ClickClearCommand { get; private set; }
        #endregion

        #region EventSubscriptions
        public SubscriptionToken PassCodeSubscribe { get; set; }
        public SubscriptionToken DeletePassCodeSubscribe { get; set; }
        public SubscriptionToken ScheduledUnlockSubscribe { get; set; }
        #endregion

        /// <summary>
        /// Toasts appear in the main window's bottom-left corner, last 3 seconds and are capped at
        /// five at once. The notifier is built as the object is constructed, so
        /// Application.Current.MainWindow must already exist. It is configured with the application
        /// dispatcher; DoCapture calls ShowError from its worker thread.
        /// </summary>
        private SafeNotifier notifier = new SafeNotifier(cfg => {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                Application.Current.MainWindow,
                Corner.BottomLeft,
                10, 10);

            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                TimeSpan.FromSeconds(3),
                MaximumNotificationCount.FromCount(5)
            );

            cfg.Dispatcher = Application.Current.Dispatcher;
        });

        /// <summary>
        /// Wires the commands and copies the shared settings object. Assigning CountdownTime and
        /// isServerPasscode here goes through their setters. Because isServerPasscode starts false,
        /// a stored value of true causes one persistence write. When fingerprints are enabled,
        /// device setup and the capture loop start here, before the dialog is opened.
        /// </summary>
        public LockScreenViewModel(IRegionManager regionManager, IEventAggregator ea, IShopsRepository repository)
        {
            _regionManager = regionManager;
            _ea = ea;
            _repository = repository;
            _realmManager = new RealmManager();

            PassCodeList = new ObservableCollection<string>();

       
            ClickPassCodeCommand = new DelegateCommand<string>(OnClickPassCode);
            DeleteKeyPassCodeCommand = new DelegateCommand(OnDeleteKeyPassCode);
            CancelPassCodeCommand = new DelegateCommand(OnCancelPassCode);
            CloseDialogCommand = new DelegateCommand(OnCloseDialogCommand);
            SubmitServerPassCodeCommand = new DelegateCommand(OnSubmitServerPassCode);
            LogoutCommand = new DelegateCommand(OnLogout);
            OpenDialogCancelPassCodeCommand = new DelegateCommand(OnOpenDialogCancelPassCode);
            CloseLockScreenViewCommand = new DelegateCommand(OnCloseLockScreenView);
            ClickClearCommand = new DelegateCommand(OnClickClear);
            ToggleAuthenWithServerCommand = new DelegateCommand(OnToggleAuthenWithServer);

            SolveNorettings = Utility.Instance.SolveNorettings;
            CountdownTime = SolveNorettings.idleCountDownMinutesLockScreen;
            

            // setup default serverlockscreen based on oblaRex.config
            isServerPasscode = SolveNorettings.isEnableOnlineUnLockScreen;

            if (SolveNorettings.isEnableFingerPrint)
            {
                LoadFingerPrintSetting();
            }
            
        }


        /// <summary>
        /// Goes through the property setter, so the new mode is persisted as well as shown.
        /// </summary>
        private void OnToggleAuthenWithServer()
        {
            isServerPasscode = !isServerPasscode;
        }

        /// <summary>
        /// In server mode only the focused box is cleared, and nothing is cleared when neither box
        /// has focus. In local mode all entered digits are dropped.
        /// </summary>
        private void OnClickClear()
        {
            if (isServerPasscode)
            {
                if (isStaffCodeTextBoxFocused) StaffCode = "";
                else if (isStaffPinTextBoxFocused) StaffServerPinCode = "";
            }
            else
            {
                PassCodeList.Clear();
            }
        }

        /// <summary>
        /// async void: the setter returns before the SQLite write finishes. Both the local settings
        /// reference and Utility.Instance's copy are updated, so later reads of either see the new
        /// mode. Exceptions stay inside this method and the property keeps its new value.
        /// </summary>
        private async void UpdateIsServerPasscode(bool value)
        {
            try
            {
                SolveNorettings.isEnableOnlineUnLockScreen = value;
                Utility.Instance.SolveNorettings.isEnableOnlineUnLockScreen = value;
                await SQLiteHelper.Instance.UpdateField("isEnableOnlineUnLockScreen", value);
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// After persisting, publishes ApplicationIdleSettingChangeEvent so subscribers can pick up
        /// the new idle countdown. An unchanged value returns before both the write and the
        /// publish.
        /// </summary>
        private async void UpdateIdleCountDownInDB(int value)
        {
            try
            {
                if (SolveNorettings.idleCountDownMinutesLockScreen == value) return;

                SolveNorettings.idleCountDownMinutesLockScreen = value;
                Utility.Instance.SolveNorettings.idleCountDownMinutesLockScreen  = value;
                await SQLiteHelper.Instance.UpdateField("idleCountDownMinutesLockScreen", value);
                
                // update value to session here
                _ea.GetEvent<ApplicationIdleSettingChangeEvent>().Publish();
                
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Loads the success and error sounds from embedded resources; a missing resource leaves
        /// that player null, and PlaySuccessSound and PlayErrorSound then do nothing. The
        /// fingerprint list is loaded by blocking on .Result, so FingerPrintsInDB is filled before
        /// the device and capture loop start.
        /// </summary>
        public void LoadFingerPrintSetting()
        {
            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                var assembly = Assembly.GetExecutingAssembly();
                var stream = assembly.GetManifestResourceStream("solbeto.Sounds.scansuccess.wav");
                var stream2 = assembly.GetManifestResourceStream("solbeto.Sounds.scanerror.wav");
                if (stream != null)
                {
                    playerFpSuccess = new SoundPlayer(stream);
                    playerFpSuccess.Load();
                }
                if (stream2 != null)
                {
                    playerFpNotFound = new SoundPlayer(stream2);
                    playerFpNotFound.Load();
                }

                FingerPrintsInDB = Task.Run(() => LoadAllFingerPrintsFromDB()).Result;

                InitialFingerPrintDevice();
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// OnDialogOpened calls this twice, once through LoadFingerPrintSetting and once directly.
        /// If the constructor already started capture, both calls stop at the running-task guard.
        /// After OnDisconnect the old task has completed, so the next call reopens the device and
        /// starts a new loop.
        /// </summary>
        public void InitialFingerPrintDevice()
        {
            try
            {
                if (_captureTask != null && !_captureTask.IsCompleted)
                    return;
                fpInstance.Initialize();
                int ret = fpInstance.OpenDevice(0);
                // A non-OK result from opening device 0, for example with no scanner attached,
                // ends setup with no capture loop and no buffers allocated.
                if (zkfp.ZKFP_ERR_OK != ret)
                    return;

                int fid = 1;
                for (int i = 0; i < RegisterFingerCount; i++)
                {
                    RegisterTmps[i] = new byte[2048];
                    zkfp2.DBAdd(_templateDB, fid, RegisterTmps[i]);
                }

                // Parameters 1 and 2 are read as four-byte integers into mfpWidth and mfpHeight.
                // For a 300 by 400 sensor, FPBuffer becomes 120000 bytes. size is reset to 4
                // before the second call because GetParameters writes through it.
                byte[] paramValue = new byte[4];
                int size = 4;
                fpInstance.GetParameters(1, paramValue, ref size);
                zkfp2.ByteArray2Int(paramValue, ref mfpWidth);
                size = 4;
                fpInstance.GetParameters(2, paramValue, ref size);
                zkfp2.ByteArray2Int(paramValue, ref mfpHeight);
                FPBuffer = new byte[mfpWidth * mfpHeight];

                // The capture task is started before DBInit assigns _templateDB.
                _cancellationTokenSource = new CancellationTokenSource();
                _captureTask = Task.Run(() => DoCapture(_cancellationTokenSource.Token), _cancellationTokenSource.Token);

                _templateDB = zkfp2.DBInit();

                string sn = fpInstance.devSn;

            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Polls the scanner until the token is cancelled. After each successful capture it reads
        /// every stored template file that exists and matches it against CapTmp. A score above zero
        /// counts as a match, and the first match stops the search. Matching is handed to the UI
        /// thread with Dispatcher.Invoke because SubmitWithFingerPrint changes bound properties.
        /// Any capture with no match, including when no template files exist, plays the error sound
        /// and shows the invalid-PIN toast.
        /// </summary>
        void DoCapture(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    cbCapTmp = 2048;
                    int ret = fpInstance.AcquireFingerprint(FPBuffer, CapTmp, ref cbCapTmp);
                    
                    if (ret == zkfp.ZKFP_ERR_OK)
                    {

                        // Convert to BitmapImage here (UI thread compatible later)
                        BitmapImage bitmap = ConvertToBitmapImage(FPBuffer, mfpWidth, mfpHeight);

                        bool fpFoundInDB = false;
                        foreach (var Fp in FingerPrintsInDB)
                        {
                            if (!File.Exists(Fp.path))
                                continue;
                            // Template files are read from disk again on every capture, so files
                            // added or removed while the loop runs are seen on the next scan.
                            byte[] dbTemplate = File.ReadAllBytes(Fp.path);
                            int score = zkfp2.DBMatch(_templateDB, dbTemplate, CapTmp);
                            if (score > 0)
                            {
                                // Match found!
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    // The record's encryption value is passed as the staff code
                                    // and compared directly against staff codes, with no PIN step.
                                    SubmitWithFingerPrint(Fp.encryption);
                                });
                                
                                fpFoundInDB = true;
                                PlaySuccessSound();
                                break;
                            }
                        }
                        if (!fpFoundInDB)
                        {
                            PlayErrorSound();
                            notifier.ShowError(solbeto.Extensions.StringExtenstions.Translate("LockScreenInvalidPinError"));
                        }

                    }


                    // The token passed to Delay lets cancellation cut the 100 ms pause short
                    // instead of waiting out a full poll.
                    Task.Delay(100, token).Wait(); // Just a polling delay
                }
            }
            catch (OperationCanceledException)
            {
                // Just ignored - graceful termination
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Fingerprint capture loop stopped");
            }

        }
        /// <summary>
        /// Builds an 8-bit indexed bitmap with a 256-step gray palette, where index i maps to
        /// RGB(i, i, i). The raw scanner bytes are copied into the locked pixel memory. The result
        /// is re-encoded as BMP into a WPF BitmapImage.
        /// </summary>
        private BitmapImage ConvertToBitmapImage(byte[] buffer, int width, int height)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            var palette = bitmap.Palette;
            for (int i = 0; i < 256; i++)
                palette.Entries[i] = Color.FromArgb(i, i, i);
            bitmap.Palette = palette;

            var bitmapData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            Marshal.Copy(buffer, 0, bitmapData.Scan0, buffer.Length);
            bitmap.UnlockBits(bitmapData);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                bitmap.Save(memoryStream, ImageFormat.Bmp);
                memoryStream.Seek(0, SeekOrigin.Begin);

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the image remains valid after
                // the using block disposes the MemoryStream. Freeze lets the image be used from
                // threads other than the capture thread.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = memoryStream;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                return bitmapImage;
            }
        }
        /// <summary>
        /// Releases the scanner library; the OK check is kept only in a local.
        /// </summary>
        public void FreeMemory()
        {
            var ret = fpInstance.Finalize();
            var freeMemorySuccess = ret == zkfp.ZKFP_ERR_OK ? true : false;
        }

        /// <summary>
        /// Waits one second, then cancels the loop and blocks until the capture task ends.
        /// DoCapture catches its own exceptions, so the wait returns once the loop exits. The
        /// device is closed and the library finalized; ReInitializeInstance runs only when both
        /// report OK. When capture never started, _cancellationTokenSource is null and nothing
        /// happens.
        /// </summary>
        public async Task OnDisconnect()
        {
            try
            {
                await Task.Delay(1000);
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Cancel();
                    _captureTask?.Wait();
                    var ret2 = fpInstance.CloseDevice();
                    if (ret2 == zkfp.ZKFP_ERR_OK)
                    {
                        var ret3 = fpInstance.Finalize();
                        if(ret3 == zkfp.ZKFP_ERR_OK)
                        {
                            ReInitializeInstance();
                        }
                    }

                }
            }
            catch (Exception ex)
            {

            }
        }

        private void ReInitializeInstance()
        {
            bIdentify = true;
        }

        /// <summary>
        /// Always yields a list: a null result or any exception becomes an empty list, so DoCapture
        /// simply finds no match.
        /// </summary>
        public async Task<List<FingerPrint>> LoadAllFingerPrintsFromDB()
        {
            try
            {
                var fingerPrintList = await SQLiteHelper.InstanceCustoms.GetFingerPrintsList();

                return fingerPrintList ?? new List<FingerPrint>();
            }
            catch (Exception e)
            {
                return new List<FingerPrint>();
            }
        }
    
    /// <summary>
    /// Sends one analytics event per dialog open, called at the end of OnDialogOpened.
    /// </summary>
    private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("LockScreenView", new Dictionary<string, string>
                {
                    { "EventAction", "Navigate" },
                });
        }



        public void PlaySuccessSound()
        {
            if (playerFpSuccess != null)
            {
                playerFpSuccess.Play();
            }
        }
        public void PlayErrorSound()
        {
            if (playerFpNotFound != null)
            {
                playerFpNotFound.Play();
            }
        }

        /// <summary>
        /// The parameter shadows the StaffCode property, so the lookup uses the fingerprint value,
        /// not the typed code. It is compared exactly, with no "S" prefix added, unlike
        /// OnSubmitServerPassCode. A found staff member unlocks immediately. Otherwise the PIN box
        /// and focus are reset and the error sound and toast play.
        /// </summary>
        public async void SubmitWithFingerPrint(string StaffCode)
        {
            try
            {
                var staffList = await _repository.LoadStaffListAsync(true);
                var staff = staffList.FirstOrDefault(x => x.code.Equals(StaffCode));
                if (staff != null)
                {
                    OnlineUnlockScreen(staff);
                    return;
                }
                else
                {
                    StaffServerPinCode = "";
                    isStaffCodeTextBoxFocused = false;
                    isStaffPinTextBoxFocused = false;
                    PlayErrorSound();
                    notifier.ShowError("LockScreenInvalidPinError".Translate());
                }
            }
            catch (Exception e)
            {

            }
        }
        /// <summary>
        /// The typed staff code is entered without its prefix: typing "123" looks up staff code
        /// "S123". The PIN is checked with BCrypt against the stored pin_code using the SHA384 hash
        /// type and enhancedEntropy false. Only a verified PIN returns early. A null field, unknown
        /// staff, wrong PIN or exception all fall through to the reset and error toast below.
        /// </summary>
        public async void OnSubmitServerPassCode()
        {
            try
            {
                if (StaffCode != null && StaffServerPinCode != null) {
                    var staffList = await _repository.LoadStaffListAsync(true);
                    var staff = staffList.FirstOrDefault(x => x.code.Equals("S" + StaffCode));
                    if (staff != null)
                    {
                        bool verified = BCrypt.Net.BCrypt.Verify(StaffServerPinCode.ToString(), staff.pin_code,false,BCrypt.Net.HashType.SHA384);
                        if (verified)
                        {
                            OnlineUnlockScreen(staff);
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {

            }


            StaffServerPinCode = "";
            isStaffCodeTextBoxFocused = false;
            isStaffPinTextBoxFocused = false;
            notifier.ShowError("LockScreenInvalidPinError".Translate());

        }
        /// <summary>
        /// Shared success path for server PIN and fingerprint unlocks. StaffCode is rebuilt by
        /// removing every "S" from the staff code, so "S123" shows as "123". The whole settings
        /// object is assigned back to Utility.Instance before isLockScreen is persisted. The dialog
        /// closes 300 ms after the success toast is raised, with SelectedStaff returned as
        /// "UnlockedStaff".
        /// </summary>
        private async void OnlineUnlockScreen(Staff selectedStaff)
        {
            SelectedStaff = selectedStaff;

            StaffCode = SelectedStaff.code.Replace("S", "");

            SolveNorettings.isLockScreen = false;
            Utility.Instance.SolveNorettings = SolveNorettings;
            await SQLiteHelper.Instance.UpdateField("isLockScreen", false);

            StatePassCode = "";
            TitlePassCodeTextBlock = "";
            StaffServerPinCode = "";
            notifier.ShowSuccess("LockScreenUnlockSuccessfully".Translate());


            // unlock 

            await Task.Delay(300);
            this.canCloseDialog = true;
            CloseDialogWithResult(ButtonResult.OK);

        }


        /// <summary>
        /// Handles one key from the on-screen keypad or from PassCodeSentEvent. In server mode,
        /// keys go to whichever box has focus while it holds fewer than six characters; with no box
        /// focused they accumulate in RfidCode. A scanner typing "0012345678" then "Enter" leaves
        /// "0012345678Enter" for SubmitServerRfidCode. In local mode keys collect in PassCodeList,
        /// and the fourth key triggers the StatePassCode step.
        /// </summary>
        private async void OnClickPassCode(string passCode)
        {
            if (isServerPasscode)
            {
                if (isStaffCodeTextBoxFocused)
                {
                    if(StaffCode.Length < 6)
                    {
                        StaffCode += passCode;
                        if (passCode.Equals("Enter"))
                        {
                            // "Enter" has just been appended to the box, so the box is emptied
                            // instead of keeping the word. A box already at six characters neither
                            // appends nor clears.
                            StaffCode = "";
                        }


                    }
                }
                else if (isStaffPinTextBoxFocused)
                {
                    if (StaffServerPinCode.Length < 6)
                    {
                        StaffServerPinCode += passCode;
                        if (passCode.Equals("Enter"))
                        {
                            StaffServerPinCode = "";
                        }
                    }
                }
                else
                {
                    RfidCode += passCode;
                }

                // Any "Enter" in server mode, whatever box had focus, drops both focus flags and
                // runs the RFID lookup.
                if (passCode.Equals("Enter"))
                {
                    isStaffCodeTextBoxFocused = false;
                    isStaffPinTextBoxFocused = false;
                    SubmitServerRfidCode();
                }
            }
            else
            {
                PassCodeList.Add(passCode);
                if (PassCodeList.Count == 4)
                {
                    switch (StatePassCode)
                    {
                        case "CreateFirstPassCode":
                            // Keys are joined in order, so ["1","2","3","4"] becomes "1234". The
                            // first entry is kept in PassCodeFirst and the flow moves to
                            // confirmation.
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

                                // On a match the PIN is saved and the screen is marked locked, in
                                // memory and in SQLite together. The state becomes UnlockScreen,
                                // so the same PIN must then be entered again to leave. On a
                                // mismatch PassCodeFirst is kept and only the confirmation has to
                                // be retried.
                                if (PassCodeFirst.Equals(PassCodeConfirm))
                                {
                                    StatePassCode = "UnlockScreen";
                                    TitlePassCodeTextBlock = "LockScreenLoginTitle".Translate();
                                    PassCode = PassCodeConfirm;

                                    
                                    SolveNorettings.PassCode = PassCodeConfirm;
                                    SolveNorettings.isLockScreen = true;
                                    Utility.Instance.SolveNorettings = SolveNorettings;
                                    await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>
                                        {
                                            { "PassCode", PassCodeConfirm },
                                            { "isLockScreen" , true }
                                        }
                                    );

                                    notifier.ShowSuccess("LockScreenCreatePINSuccessful".Translate());
                                }
                                else
                                {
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
                        case "UnlockScreen":
                            try
                            {
                                // PassCodeFirst is reused here as scratch for the entered digits
                                // and compared with the stored PIN. On a match the lock flag is
                                // cleared and persisted, and the dialog closes 300 ms after the
                                // success toast with no "UnlockedStaff", because SelectedStaff was
                                // reset on open.
                                PassCodeFirst = PassCodeList.Aggregate("", (acc, x) => acc + x);
                                PassCodeList.Clear();
                                var dbPassCode = SolveNorettings.PassCode;
                                if (dbPassCode.Equals(PassCodeFirst))
                                {
                                    SolveNorettings.isLockScreen = false;
                                    Utility.Instance.SolveNorettings = SolveNorettings;
                                    await SQLiteHelper.Instance.UpdateField("isLockScreen", false);
                                    StatePassCode = "";
                                    TitlePassCodeTextBlock = "";
                                    notifier.ShowSuccess("LockScreenUnlockSuccessfully".Translate());

                                    // unlock 

                                    await Task.Delay(300);
                                    this.canCloseDialog = true;
                                    CloseDialogWithResult(ButtonResult.OK);
                                }
                                else
                                {
                                    StatePassCode = "UnlockScreen";
                                    TitlePassCodeTextBlock = "LockScreenLoginTitle".Translate();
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
                                // Reached after OnCancelPassCode. The current PIN must be entered
                                // correctly before the stored PIN is blanked and the lock flag
                                // cleared. The dialog then closes with OK at once, with no delay.
                                PassCodeFirst = PassCodeList.Aggregate("", (acc, x) => acc + x);
                                PassCodeList.Clear();
                                var dbPassCode = SolveNorettings.PassCode;
                                if (dbPassCode.Equals(PassCodeFirst))
                                {
                                    StatePassCode = "";

                                    SolveNorettings.PassCode = "";
                                    SolveNorettings.isLockScreen = false;
                                    Utility.Instance.SolveNorettings = SolveNorettings;
                                    await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>
                                    {
                                        { "PassCode", "" },
                                        { "isLockScreen" , false }
                                    });
                                    notifier.ShowSuccess("LockScreenCancelSuccessful".Translate());

                                    this.canCloseDialog = true;
                                    CloseDialogWithResult(ButtonResult.OK);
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

                    }
                    // Clears the list after every fourth key, including when StatePassCode is ""
                    // or an unrecognized value, so it never holds more than four entries.
                    PassCodeList.Clear();
                }
            }
        }
        /// <summary>
        /// Builds what the opener receives on close. "InitialPage" falls back to "NativeShopPage"
        /// when none was supplied. "UnlockedStaff" is added only after a staff-based unlock (server
        /// PIN, RFID or fingerprint). "SelectedTabIndex" is always present, 0 when never passed in.
        /// </summary>
        private DialogParameters GetReturnDialogParameters()
        {
            DialogParameters parameters = new DialogParameters();
            if (initialpage == null || initialpage == "" || initialpage == "NativeShopPage")
            {
                parameters.Add("InitialPage", "NativeShopPage");
            }
            else
            {
                parameters.Add("InitialPage", initialpage);
            }

            if (this.SelectedStaff != null)
            {
                parameters.Add("UnlockedStaff", this.SelectedStaff);
            }


            parameters.Add("SelectedTabIndex", this.selectedTabIndex);

            parameters.Add("fromPage", "LockScreenView");
            return parameters;
        }

        /// <summary>
        /// RequestClose is assigned by the Prism dialog service. Callers set canCloseDialog first,
        /// or the service's CanCloseDialog check would keep the dialog open.
        /// </summary>
        private void CloseDialogWithResult(ButtonResult result)
        {
            var parameters = GetReturnDialogParameters();
            RequestClose?.Invoke(new DialogResult(result, parameters));
        }

        /// <summary>
        /// Removes every "Enter" from the collected keys, so "0012345678Enter" becomes
        /// "0012345678". The staff list is searched for an exact rfid_code match, skipping staff
        /// with none. A match unlocks like OnlineUnlockScreen and also clears RfidCode. Failure or
        /// an exception shows the RFID error toast and empties the buffer for the next scan.
        /// </summary>
        private async void SubmitServerRfidCode()
        {
            try
            {
                if (RfidCode != null)
                {
                    RfidCode = RfidCode.Replace("Enter", "");

                    var staffList = await _repository.LoadStaffListAsync(true);
                    var staff = staffList.FirstOrDefault(x => x.rfid_code != null && x.rfid_code.Equals(RfidCode));
                    if (staff != null)
                    {
                        SelectedStaff = staff;


                        SolveNorettings.isLockScreen = false;
                        Utility.Instance.SolveNorettings = SolveNorettings;
                        await SQLiteHelper.Instance.UpdateField("isLockScreen", false);
                        StatePassCode = "";
                        TitlePassCodeTextBlock = "";
                        StaffServerPinCode = "";
                        StaffCode = SelectedStaff.code.Replace("S", "");
                        RfidCode = "";
                        notifier.ShowSuccess("LockScreenUnlockSuccessfully".Translate());


                        // unlock 

                        await Task.Delay(300);
                        this.canCloseDialog = true;
                        CloseDialogWithResult(ButtonResult.OK);
                        return;
                    }
                }
            }
            catch(Exception e)
            {
                
            }
            notifier.ShowError("LockScreenInvalidRFIDError".Translate());
            RfidCode = String.Empty;
        }

        /// <summary>
        /// Mirrors OnClickPassCode's routing: removes the last character of the focused box, or the
        /// last entered digit in local mode. With no box focused in server mode nothing changes, so
        /// partial RFID input cannot be edited.
        /// </summary>
        public void OnDeleteKeyPassCode()
        {
            if (isServerPasscode)
            {
                if (isStaffCodeTextBoxFocused)
                {
                    if (StaffCode.Length > 0)
                    {
                        StaffCode = StaffCode.Substring(0, StaffCode.Length - 1);
                    }
                }
                else if (isStaffPinTextBoxFocused)
                {
                    if (StaffServerPinCode.Length > 0)
                    {
                        StaffServerPinCode = StaffServerPinCode.Substring(0, StaffServerPinCode.Length - 1);
                    }
                }
            }
            else
            {

                var length = PassCodeList.Count;
                if (length > 0) PassCodeList.RemoveAt(length - 1);
            }
        }

        private void OnOpenDialogCancelPassCode()
        {
            isOpenCancelPassCodeDialog = true;
        }
        /// <summary>
        /// Closes without unlocking, returning Cancel with the same parameters as an unlock;
        /// CanCloseDialog allows it because the flag is set first.
        /// </summary>
        private void OnCloseLockScreenView()
        {
            this.canCloseDialog = true;
            CloseDialogWithResult(ButtonResult.Cancel);
        }
        /// <summary>
        /// Switches the local flow to ClearPassCode, so the next four digits are checked against
        /// the stored PIN before it is removed. Earlier partial input is discarded.
        /// </summary>
        private void OnCancelPassCode()
        {
            isOpenCancelPassCodeDialog = false;
            StatePassCode = "ClearPassCode";
            TitlePassCodeTextBlock = "LockScreenConfirmPin".Translate();
            ClearDataAll();
        }
        private void OnCloseDialogCommand()
        {
            isOpenCancelPassCodeDialog = false;
        }


        /// <summary>
        /// Clears the PIN and lock flag first; a failed SQLite write does not stop the logout.
        /// Local stores and caches are then cleared, and ClearCacheSentEvent is published. The
        /// dialog closes with Abort and "Logout" set to true, and ContentRegion navigates to
        /// LoginView.
        /// </summary>
        private async void OnLogout()
        {
            isOpenCancelPassCodeDialog = false;
            SolveNorettings.PassCode = "";
            SolveNorettings.isLockScreen = false;

            try
            {
                Utility.Instance.SolveNorettings = this.SolveNorettings;
                await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>
                {
                    {"PassCode",""},
                    {"isLockScreen" , false }
                });
            }
            catch (Exception e)
            {

            }

            WebStorageMirrorService.ClearOnLogout();
            await _repository.Logout();
            _realmManager.ClearDataLogout();
            await Utility.Instance.ClearDataLogoutAsync();
            // Delegates are just 'wires' seperate the concern for handling flow to prevent override 
            this._ea.GetEvent<ClearCacheSentEvent>().Publish();
            DialogParameters parameters = new DialogParameters();
            parameters.Add("Logout", true);
            this.canCloseDialog = true;  
            RequestClose?.Invoke(new DialogResult(ButtonResult.Abort, parameters));
            _regionManager.RequestNavigate("ContentRegion", "LoginView");
        }

        private void ClearDataAll()
        {
            PassCodeList.Clear();
            PassCodeFirst = "";
            PassCodeConfirm = "";
        }

        private void ClearDataAllForLeavePage()
        {
            PassCodeList.Clear();
            PassCodeFirst = "";
            PassCodeConfirm = "";
        }

        public bool CanCloseDialog()
        {
            return canCloseDialog;
        }

        /// <summary>
        /// OnDisconnect is not awaited, so its one-second wait and the scanner shutdown finish
        /// after the dialog has closed. The tokens saved in OnDialogOpened remove the three
        /// subscriptions, so a later open does not receive each key twice.
        /// </summary>
        public void OnDialogClosed()
        {
            IsDialogOpen = false;
            ClearDataAllForLeavePage();
            OnDisconnect();
            _ea.GetEvent<PassCodeSentEvent>().Unsubscribe(PassCodeSubscribe);
            _ea.GetEvent<DeletePassCodeSentEvent>().Unsubscribe(DeletePassCodeSubscribe);
            _ea.GetEvent<ScheduledUnlockScreenRequestEvent>().Unsubscribe(ScheduledUnlockSubscribe);
        }
        /// <summary>
        /// Unlocks on a scheduled request without any credential. The dialog closes at once with OK
        /// and no "UnlockedStaff".
        /// </summary>
        private async void OnScheduledUnlock()
        {
            try
            {
                SolveNorettings.isLockScreen = false;
                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateField("isLockScreen", false);
                StatePassCode = "";
                TitlePassCodeTextBlock = "";
                StaffServerPinCode = "";
                this.canCloseDialog = true;
                CloseDialogWithResult(ButtonResult.OK);
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Resets input state and subscribes to keypad, delete and scheduled-unlock events. The
        /// scheduled-unlock subscription runs on the UI thread and does not keep this view model
        /// alive. The settings are re-read, so a PIN saved elsewhere is seen. With no stored PIN,
        /// the flow starts PIN creation and forces local mode, which is persisted through the
        /// isServerPasscode setter. Otherwise it asks for the PIN and re-persists isLockScreen
        /// true.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            IsDialogOpen = true;
            try
            {

                Log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");

                if (SolveNorettings.isEnableFingerPrint)
                {
                    LoadFingerPrintSetting();
                    this.InitialFingerPrintDevice();
                }

                if (parameters.ContainsKey("InitialPage"))
                {
                    // Set only when the opener passes "InitialPage". "SelectedTabIndex" is read
                    // only alongside it, so a tab index passed alone is ignored.
                    this.haveParameterContext = true;
                    this.initialpage = parameters.GetValue<string>("InitialPage");
                    if (parameters.ContainsKey("SelectedTabIndex"))
                    {
                        this.selectedTabIndex = parameters.GetValue<int>("SelectedTabIndex");
                    }
                }

                RfidCode = string.Empty;  
                isStaffCodeTextBoxFocused = false;
                isStaffPinTextBoxFocused = false;
                // Cleared so that "UnlockedStaff" is returned only if someone unlocks with a staff
                // credential during this open.
                SelectedStaff = null;
                PassCodeSubscribe = _ea.GetEvent<PassCodeSentEvent>().Subscribe(OnClickPassCode);
                DeletePassCodeSubscribe = _ea.GetEvent<DeletePassCodeSentEvent>().Subscribe(OnDeleteKeyPassCode);
                ScheduledUnlockSubscribe = _ea.GetEvent<ScheduledUnlockScreenRequestEvent>().Subscribe(OnScheduledUnlock, ThreadOption.UIThread, false);

                SolveNorettings = Utility.Instance.SolveNorettings;
                PassCode = SolveNorettings.PassCode;

                if (string.IsNullOrWhiteSpace(PassCode))
                {
                    // disable server lock screen - no pass code 
                    // user must configure a pin code with serverside before they enable online pass code
                    isServerPasscode = false;

                    // This is staff first time access create pin
                    StatePassCode = "CreateFirstPassCode";
                    TitlePassCodeTextBlock = "LockScreenCreatePIN".Translate();
                }
                else
                {
                    StatePassCode = "UnlockScreen";
                    TitlePassCodeTextBlock = "LockScreenStaffUnlockTitle".Translate();

                    // To make sure that this view work properly even after restarting app.
                    // Must force to lock screen again after re-visit page because when performing locking inside application (while app not close), there is a case that admin might be locked focus like below
                    // - Admin click lock app
                    // - Goto LockScreenVIew 
                    // - Staff 01 Create new pin code and confirm
                    // - Admin enter swith staff 02 pin code to unlock 
                    // - Admin  still stay in LockScreenView eventhough pin code created successfully and unlocked
                    SolveNorettings.isLockScreen = true;
                    Utility.Instance.SolveNorettings = SolveNorettings;
                    await SQLiteHelper.Instance.UpdateField("isLockScreen", true);

                }

                // True when the saved setting reports a new version or the debug simulation flag
                // is on.
                isHaveNewVersion = Settings.Default.isHaveNewVersion || Utility.Instance.isDebugSimulateNewVersion;


                SendTrackNavigateAnlytics();

            }
            catch (Exception ex)
            {
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost");
            }
        }
    }
}
