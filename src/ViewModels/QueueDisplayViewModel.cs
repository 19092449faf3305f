/*
 * Keeps the live state of a queue display dialog in three columns: one queue being prepared, the
 * upcoming queues behind it, and the ready queues, with the newest ready queue at the front.
 * Commands and numpad entries move queue numbers between the columns. After each local change,
 * SaveQueueData raises a counter, writes the history into the extraSettings field and publishes an
 * event. Data arriving through events goes through ApplyQueueData; incoming data with a lower
 * counter is dropped. OnDialogOpened loads settings, restores history, starts the ads and
 * subscribes; OnDialogClosed unsubscribes and stops the timers. Separate timers drive the clock,
 * the ready-queue timeout and the ads slideshow.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using solbeto.Events;
using solbeto.Model;
using solbeto.Helper;
using solbeto.Extensions;
using solbeto.Services;
using ToastNotifications.Position;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Prism dialog view model. The dialog service calls OnDialogOpened and OnDialogClosed, and
    /// RequestClose closes the dialog.
    /// </summary>
    public class QueueDisplayViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name passed to AlertUpgradePackageWarning so the upgrade warning is shown inside
        /// this dialog.
        /// </summary>
        private const string DIALOG_HOST = "QueueDisplayViewHost";
        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private readonly IShopsRepository _repository;
        /// <summary>
        /// Translated when the view model is built; a "Title" dialog parameter replaces it in
        /// OnDialogOpened.
        /// </summary>
        private string _title = "QueueDisplay".Translate();
        /// <summary>
        /// One-second clock timer, started from the constructor.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Thirty-second timer that drives CheckReadyQueueTimeouts.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timeoutTimer;
        /// <summary>
        /// Slideshow timer; it exists only while ads are enabled and at least one image was found.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _adsTimer;
        /// <summary>
        /// Created on the first spoken call and disposed in OnDialogClosed.
        /// </summary>
        private Helper.QueueAudioHelper _audioHelper;
        /// <summary>
        /// Position in _adsImagePaths of the image on screen; AdsTimer_Tick wraps it back to 0.
        /// </summary>
        private int _currentAdsIndex;

        // Queue Display properties
        private int _queueCounter;
        /// <summary>
        /// MinValue makes the gap to the first click far larger than the threshold, so the first
        /// click only arms the action.
        /// </summary>
        private DateTime _lastClearOldestClickTime = DateTime.MinValue;
        /// <summary>
        /// Two clicks on the same confirm button within this many milliseconds count as a
        /// confirmation.
        /// </summary>
        private const int DOUBLE_CLICK_THRESHOLD_MS = 1000;
        private DateTime _lastResetQueuesClickTime = DateTime.MinValue;
        private string _currentDateTime;
        private string _currentDate;
        private string _currentTime;
        /// <summary>
        /// Set only by UpdateScheduledResetDisplay; these two fields only show the setting.
        /// </summary>
        private bool _isScheduledResetEnabled;
        private string _scheduledResetTime;
        /// <summary>
        /// Newest first: OnMarkQueueAsReady inserts at index 0, so the last item is the oldest.
        /// </summary>
        private ObservableCollection<string> _readyQueues;
        /// <summary>
        /// Empty string means no queue is being prepared; the code treats null the same through
        /// IsNullOrEmpty.
        /// </summary>
        private string _currentPreparing;
        private ObservableCollection<string> _upcomingQueues;
        /// <summary>
        /// Bound as isLoading; this class never sets it.
        /// </summary>
        private bool _isLoading;
        private bool _isManageDialogOpen;
        private string _selectedQueue;
        /// <summary>
        /// Settings snapshot taken from Helper.Utility.Instance; ExtraSettingsObj carries the queue
        /// options and the stored history.
        /// </summary>
        private SolveNorettings _solveNorettings;
        private bool _isEnableQueueSound;
        private bool _isOpenPLUNumpad;
        /// <summary>
        /// Level 1 to 3; the starting sizes below are the level-2 sizes.
        /// </summary>
        private int _fontSizeLevel = 2;
        private double _readyHeaderFontSize = 36;
        private double _readySubtextFontSize = 24;
        private double _readyQueueItemFontSize = 36;
        private double _readyQueueItemHighlightFontSize = 48;
        private double _preparingHeaderFontSize = 36;
        private double _preparingSubtextFontSize = 24;
        private double _currentPreparingFontSize = 150;
        private double _upcomingLabelFontSize = 18;
        private double _upcomingNumberFontSize = 48;

        // Ads properties
        private bool _isEnableQueueAds;
        private System.Windows.Media.ImageSource _currentAdsImage;
        private bool _hasAdsImages;
        private bool _hasMultipleAdsImages;
        private ObservableCollection<AdsImageIndicator> _adsImageIndicators;
        /// <summary>
        /// Full paths of the slideshow images, sorted, rebuilt by LoadAdsImages.
        /// </summary>
        private List<string> _adsImagePaths = new List<string>();
        /// <summary>
        /// Width used only while ads are enabled; the AdsColumnWidth getter hides it otherwise.
        /// </summary>
        private double _adsColumnWidth = 400;
        private System.Windows.Media.Stretch _adsStretchMode = System.Windows.Media.Stretch.Uniform;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string CurrentDateTime
        {
            get => _currentDateTime;
            set => SetProperty(ref _currentDateTime, value);
        }

        public string CurrentDate
        {
            get => _currentDate;
            set => SetProperty(ref _currentDate, value);
        }

        public string CurrentTime
        {
            get => _currentTime;
            set => SetProperty(ref _currentTime, value);
        }

        public bool IsScheduledResetEnabled
        {
            get => _isScheduledResetEnabled;
            set => SetProperty(ref _isScheduledResetEnabled, value);
        }

        public string ScheduledResetTime
        {
            get => _scheduledResetTime;
            set => SetProperty(ref _scheduledResetTime, value);
        }

        public ObservableCollection<string> ReadyQueues
        {
            get => _readyQueues;
            set => SetProperty(ref _readyQueues, value);
        }

        public string CurrentPreparing
        {
            get => _currentPreparing;
            set => SetProperty(ref _currentPreparing, value);
        }

        public ObservableCollection<string> UpcomingQueues
        {
            get => _upcomingQueues;
            set => SetProperty(ref _upcomingQueues, value);
        }

        /// <summary>
        /// Computed with no backing field, so each method that changes CurrentPreparing or
        /// UpcomingQueues must raise its change by hand. Example: current "A5" with upcoming
        /// ["A6","A7"] gives 3; an empty current with upcoming ["A6"] gives 1.
        /// </summary>
        public int PreparingCount
        {
            get
            {
                int count = 0;
                if (!string.IsNullOrEmpty(CurrentPreparing))
                {
                    count++;
                }
                if (UpcomingQueues != null)
                {
                    count += UpcomingQueues.Count;
                }
                return count;
            }
        }

        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsManageDialogOpen
        {
            get => _isManageDialogOpen;
            set => SetProperty(ref _isManageDialogOpen, value);
        }

        public string SelectedQueue
        {
            get => _selectedQueue;
            set => SetProperty(ref _selectedQueue, value);
        }

        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }

        /// <summary>
        /// The setter always calls SaveQueueSoundSetting, even when the value is unchanged. Loading
        /// code writes _isEnableQueueSound directly so that loading stores nothing.
        /// </summary>
        public bool isEnableQueueSound
        {
            get => _isEnableQueueSound;
            set
            {
                SetProperty(ref _isEnableQueueSound, value);
                SaveQueueSoundSetting(value);
            }
        }

        public bool isOpenPLUNumpad
        {
            get => _isOpenPLUNumpad;
            set => SetProperty(ref _isOpenPLUNumpad, value);
        }

        public int FontSizeLevel
        {
            get => _fontSizeLevel;
            // UpdateFontSizes runs on every set, even when the level does not change.
            set
            {
                SetProperty(ref _fontSizeLevel, value);
                UpdateFontSizes();
            }
        }

        public double ReadyHeaderFontSize
        {
            get => _readyHeaderFontSize;
            set => SetProperty(ref _readyHeaderFontSize, value);
        }

        public double ReadySubtextFontSize
        {
            get => _readySubtextFontSize;
            set => SetProperty(ref _readySubtextFontSize, value);
        }

        public double ReadyQueueItemFontSize
        {
            get => _readyQueueItemFontSize;
            set => SetProperty(ref _readyQueueItemFontSize, value);
        }

        public double ReadyQueueItemHighlightFontSize
        {
            get => _readyQueueItemHighlightFontSize;
            set => SetProperty(ref _readyQueueItemHighlightFontSize, value);
        }

        public double PreparingHeaderFontSize
        {
            get => _preparingHeaderFontSize;
            set => SetProperty(ref _preparingHeaderFontSize, value);
        }

        public double PreparingSubtextFontSize
        {
            get => _preparingSubtextFontSize;
            set => SetProperty(ref _preparingSubtextFontSize, value);
        }

        public double CurrentPreparingFontSize
        {
            get => _currentPreparingFontSize;
            set => SetProperty(ref _currentPreparingFontSize, value);
        }

        public double UpcomingLabelFontSize
        {
            get => _upcomingLabelFontSize;
            set => SetProperty(ref _upcomingLabelFontSize, value);
        }

        public double UpcomingNumberFontSize
        {
            get => _upcomingNumberFontSize;
            set => SetProperty(ref _upcomingNumberFontSize, value);
        }

        /// <summary>
        /// Scales each base size by the level and rounds with Math.Round's default to-even rule.
        /// Level 3: 150 × 1.25 = 187.5 becomes 188, and 18 × 1.25 = 22.5 becomes 22. Level 1: 150 ×
        /// 0.75 = 112.5 becomes 112, and 18 × 0.75 = 13.5 becomes 14.
        /// </summary>
        private void UpdateFontSizes()
        {
            double multiplier;
            switch (FontSizeLevel)
            {
                case 1: // Small
                    multiplier = 0.75;
                    break;
                case 2: // Medium
                    multiplier = 1.0;
                    break;
                case 3: // Large
                    multiplier = 1.25;
                    break;
                // Any level outside 1–3 falls back to the medium sizes.
                default:
                    multiplier = 1.0;
                    break;
            }

            ReadyHeaderFontSize = Math.Round(36 * multiplier);
            ReadySubtextFontSize = Math.Round(24 * multiplier);
            ReadyQueueItemFontSize = Math.Round(36 * multiplier);
            ReadyQueueItemHighlightFontSize = Math.Round(48 * multiplier);
            PreparingHeaderFontSize = Math.Round(36 * multiplier);
            PreparingSubtextFontSize = Math.Round(24 * multiplier);
            CurrentPreparingFontSize = Math.Round(150 * multiplier);
            UpcomingLabelFontSize = Math.Round(18 * multiplier);
            UpcomingNumberFontSize = Math.Round(48 * multiplier);
        }

        // Ads properties
        public bool isEnableQueueAds
        {
            get => _isEnableQueueAds;
            set
            {
                SetProperty(ref _isEnableQueueAds, value);
                // AdsColumnWidth's getter reads this flag, so bindings on the width must be told
                // when the flag changes.
                RaisePropertyChanged(nameof(AdsColumnWidth));
            }
        }

        public double AdsColumnWidth
        {
            // Example: with ads off the column collapses to 0 even if 600 is stored; turning ads
            // on shows 600 again.
            get => isEnableQueueAds ? _adsColumnWidth : 0;
            set => SetProperty(ref _adsColumnWidth, value);
        }

        public System.Windows.Media.ImageSource CurrentAdsImage
        {
            get => _currentAdsImage;
            set => SetProperty(ref _currentAdsImage, value);
        }

        public bool HasAdsImages
        {
            get => _hasAdsImages;
            set => SetProperty(ref _hasAdsImages, value);
        }

        public bool HasMultipleAdsImages
        {
            get => _hasMultipleAdsImages;
            set => SetProperty(ref _hasMultipleAdsImages, value);
        }

        public ObservableCollection<AdsImageIndicator> AdsImageIndicators
        {
            get => _adsImageIndicators;
            set => SetProperty(ref _adsImageIndicators, value);
        }

        public System.Windows.Media.Stretch AdsStretchMode
        {
            get => _adsStretchMode;
            set => SetProperty(ref _adsStretchMode, value);
        }

        // Commands
        public DelegateCommand CloseDialogCommand => _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(OnCloseDialog));
        /// <summary>
        /// Each command is built on first access and then reused.
        /// </summary>
        public DelegateCommand AddNewQueueCommand => _addNewQueueCommand ?? (_addNewQueueCommand = new DelegateCommand(OnAddNewQueue));
        public DelegateCommand ShowManageDialogCommand => _showManageDialogCommand ?? (_showManageDialogCommand = new DelegateCommand(OnShowManageDialog));
        public DelegateCommand CloseManageDialogCommand => _closeManageDialogCommand ?? (_closeManageDialogCommand = new DelegateCommand(OnCloseManageDialog));
        public DelegateCommand ClearOldestReadyCommand => _clearOldestReadyCommand ?? (_clearOldestReadyCommand = new DelegateCommand(OnClearOldestReady));
        public DelegateCommand ResetQueuesCommand => _resetQueuesCommand ?? (_resetQueuesCommand = new DelegateCommand(OnResetQueues));
        public DelegateCommand<string> MarkQueueAsReadyCommand => _markQueueAsReadyCommand ?? (_markQueueAsReadyCommand = new DelegateCommand<string>(OnMarkQueueAsReady));
        public DelegateCommand<string> MoveToCurrentCommand => _moveToCurrentCommand ?? (_moveToCurrentCommand = new DelegateCommand<string>(OnMoveToCurrent));
        public DelegateCommand<string> CancelQueueCommand => _cancelQueueCommand ?? (_cancelQueueCommand = new DelegateCommand<string>(OnCancelQueue));
        public DelegateCommand ToggleSoundCommand => _toggleSoundCommand ?? (_toggleSoundCommand = new DelegateCommand(OnToggleSound));
        public DelegateCommand ShowNumpadCommand => _showNumpadCommand ?? (_showNumpadCommand = new DelegateCommand(OnShowNumpad));
        public DelegateCommand<string> PlayReadyQueueSoundCommand => _playReadyQueueSoundCommand ?? (_playReadyQueueSoundCommand = new DelegateCommand<string>(OnPlayReadyQueueSound));
        public DelegateCommand<string> MoveReadyToUpcomingCommand => _moveReadyToUpcomingCommand ?? (_moveReadyToUpcomingCommand = new DelegateCommand<string>(OnMoveReadyToUpcoming));
        public DelegateCommand<string> DeleteReadyQueueCommand => _deleteReadyQueueCommand ?? (_deleteReadyQueueCommand = new DelegateCommand<string>(OnDeleteReadyQueue));
        public DelegateCommand MoveCurrentToUpcomingCommand => _moveCurrentToUpcomingCommand ?? (_moveCurrentToUpcomingCommand = new DelegateCommand(OnMoveCurrentToUpcoming));

        private DelegateCommand _closeDialogCommand;
        private DelegateCommand _addNewQueueCommand;
        private DelegateCommand _showManageDialogCommand;
        private DelegateCommand _closeManageDialogCommand;
        private DelegateCommand _clearOldestReadyCommand;
        private DelegateCommand _resetQueuesCommand;
        private DelegateCommand<string> _markQueueAsReadyCommand;
        private DelegateCommand<string> _moveToCurrentCommand;
        private DelegateCommand<string> _cancelQueueCommand;
        private DelegateCommand _toggleSoundCommand;
        private DelegateCommand _showNumpadCommand;
        private DelegateCommand<string> _playReadyQueueSoundCommand;
        private DelegateCommand<string> _moveReadyToUpcomingCommand;
        private DelegateCommand<string> _deleteReadyQueueCommand;
        private DelegateCommand _moveCurrentToUpcomingCommand;

        /// <summary>
        /// Raised by OnCloseDialog and OnCloseQueueDisplay; both return ButtonResult.Cancel.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Toasts appear at the bottom-left of the main window, 10 pixels in from each edge. Each
        /// one lasts 3 seconds, and at most 5 show at once. This is a field initializer, so
        /// Application.Current.MainWindow must exist when the view model is created.
        /// </summary>
        SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                System.Windows.Application.Current.MainWindow,
                Corner.BottomLeft,
                10,
                10);
            cfg.LifetimeSupervisor = new ToastNotifications.Lifetime.TimeAndCountBasedLifetimeSupervisor(TimeSpan.FromSeconds(3), ToastNotifications.Lifetime.MaximumNotificationCount.FromCount(5));
            cfg.Dispatcher = System.Windows.Application.Current.Dispatcher;
        });

        /// <summary>
        /// The collections are created before the timers start, so handlers never find ReadyQueues
        /// or UpcomingQueues null. The clock and timeout timers start here, before the dialog
        /// opens.
        /// </summary>
        public QueueDisplayViewModel(IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {
            _ea = ea;
            _dialogService = dialogService;
            _repository = repository;

            ReadyQueues = new ObservableCollection<string>();
            UpcomingQueues = new ObservableCollection<string>();
            
            InitializeTimer();
        }

        /// <summary>
        /// Both timers run on the dispatcher of the constructing thread. Their handlers update
        /// bound properties without marshalling, so construction must happen on the UI thread.
        /// </summary>
        private void InitializeTimer()
        {
            _timer = new System.Windows.Threading.DispatcherTimer(
                new TimeSpan(0, 0, 1),
                System.Windows.Threading.DispatcherPriority.Background,
                Timer_Tick,
                System.Windows.Threading.Dispatcher.CurrentDispatcher);
            _timer.IsEnabled = true;
            
            // Initialize timeout timer to check every 30 seconds
            _timeoutTimer = new System.Windows.Threading.DispatcherTimer(
                new TimeSpan(0, 0, 30),
                System.Windows.Threading.DispatcherPriority.Background,
                TimeoutTimer_Tick,
                System.Windows.Threading.Dispatcher.CurrentDispatcher);
            _timeoutTimer.IsEnabled = true;
        }

        /// <summary>
        /// The first tick comes one second after construction; OnDialogOpened fills these three
        /// strings at once so the clock is never blank.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            var now = DateTime.Now;
            CurrentDateTime = now.ToString("dd/MM/yyyy HH:mm:ss");
            CurrentDate = now.ToString("dd/MM/yyyy");
            CurrentTime = now.ToString("HH:mm:ss");
        }

        private void TimeoutTimer_Tick(object sender, EventArgs e)
        {
            CheckReadyQueueTimeouts();
        }

        /// <summary>
        /// Ready times live in the shared Helper.Utility.Instance.ReadyQueueTimestamps dictionary.
        /// A missing setting becomes 0 through GetValueOrDefault, and 0 or less turns the check
        /// off. Example: timeout 10, ready at 12:00:00, tick at 12:10:20 gives 10.33 minutes, so
        /// the queue is removed. Checks run only every 30 seconds, so removal can come up to 30
        /// seconds after the limit.
        /// </summary>
        private void CheckReadyQueueTimeouts()
        {
            try
            {
                // Get timeout setting (in minutes)
                int? nullable = SolveNorettings?.ExtraSettingsObj?.readyQueueTimeoutMinutes;
                int timeoutMinutes = nullable.GetValueOrDefault();
                if (timeoutMinutes <= 0)
                {
                    return; // Timeout disabled
                }

                // Check each ready queue for timeout
                var queuesToRemove = Helper.Utility.Instance.ReadyQueueTimestamps
                    .Where(kvp => (DateTime.Now - kvp.Value).TotalMinutes >= timeoutMinutes)
                    .Select(kvp => kvp.Key)
                    .ToList();

                // ToList above copies the keys first, so the dictionary can be changed inside the
                // loop without breaking the enumeration.
                if (queuesToRemove.Count > 0)
                {
                    foreach (var queue in queuesToRemove)
                    {
                        ReadyQueues.Remove(queue);
                        Helper.Utility.Instance.ReadyQueueTimestamps.Remove(queue);
                    }
                    // One save after all removals, so a single counter step and one publish cover
                    // the whole batch.
                    SaveQueueData();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error checking ready queue timeouts");
            }
        }

        private void OnCloseDialog()
        {
            // Cancel is the only result this dialog ever returns.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Handler for CloseQueueDisplayEvent, so other code can close the dialog by publishing
        /// that event.
        /// </summary>
        private void OnCloseQueueDisplay()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Shared by OnAddNewQueue and OnShowNumpad, which open the same numpad.
        /// OnQueueNumPadValueEntered reads it to choose between adding and calling.
        /// </summary>
        private bool _isAddingNewQueue = false; // Flag to track if we're adding a new queue vs calling an existing one

        /// <summary>
        /// The flag and the subscription must both be in place before the numpad opens, because
        /// entered values arrive through the event. PublisherThread runs the handler on the
        /// numpad's thread. The close callback undoes all three settings.
        /// </summary>
        private void OnAddNewQueue()
        {
            try
            {
                _isAddingNewQueue = true;

                // Open numpad using QueueDisplayView's own numpad
                isOpenPLUNumpad = true;
                
                // Subscribe to queue numpad value entered event
                _ea.GetEvent<QueueNumPadValueEnteredEvent>().Subscribe(OnQueueNumPadValueEntered, ThreadOption.PublisherThread);

                var dialogParameters = new DialogParameters();
                dialogParameters.Add("Title", "AddNewQueue".Translate());
                dialogParameters.Add("CustomSaveButtonTitle", "AddQueue".Translate());
                // These keys are read by the numpad view; closeWhenEnter false is passed to that
                // view.
                dialogParameters.Add("closeWhenEnter", false);

                _dialogService.ShowDialogSafe(nameof(Views.QueueNumPadView), dialogParameters, (r) => {
                    _ea.GetEvent<QueueNumPadValueEnteredEvent>().Unsubscribe(OnQueueNumPadValueEntered);
                    isOpenPLUNumpad = false;
                    _isAddingNewQueue = false; // Reset flag when dialog closes
                });
            }
            catch (Exception ex)
            {
                // Undoes the subscription, the numpad flag and the add-mode flag, so a failed open
                // leaves no handler attached.
                _ea.GetEvent<QueueNumPadValueEnteredEvent>().Unsubscribe(OnQueueNumPadValueEntered);
                isOpenPLUNumpad = false;
                _isAddingNewQueue = false; // Reset flag on error
                Log.Error(ex, "QueueDisplayViewModel: Error showing numpad for adding new queue");
            }
        }

        /// <summary>
        /// Example: current "A5", upcoming ["A6","A7"], ready ["A3"]. Marking "A5" gives ready
        /// ["A5","A3"], current "A6" and upcoming ["A7"]. Marking "A7" instead leaves current "A5"
        /// and gives upcoming ["A6"] and ready ["A7","A3"]. In every case the ready time is stamped
        /// for the timeout check.
        /// </summary>
        private void OnMarkQueueAsReady(string queue)
        {
            if (string.IsNullOrEmpty(queue))
                return;

            if (queue == CurrentPreparing)
            {
                // Mark current as ready
                ReadyQueues.Insert(0, CurrentPreparing);
                // Stamped while CurrentPreparing still holds this queue, before the next upcoming
                // queue replaces it.
                Helper.Utility.Instance.ReadyQueueTimestamps[CurrentPreparing] = DateTime.Now;
                if (UpcomingQueues.Count > 0)
                {
                    CurrentPreparing = UpcomingQueues[0];
                    UpcomingQueues.RemoveAt(0);
                }
                else
                {
                    // With no upcoming queue left, the preparing slot is emptied.
                    CurrentPreparing = string.Empty;
                }
            }
            else
            {
                // Mark from upcoming as ready
                UpcomingQueues.Remove(queue);
                ReadyQueues.Insert(0, queue);
                Helper.Utility.Instance.ReadyQueueTimestamps[queue] = DateTime.Now; // Track timestamp
            }

            // The count changes in both branches. The save and publish come before the spoken
            // call.
            RaisePropertyChanged(nameof(PreparingCount));
            SaveQueueData();
            
            // Play ready sound if enabled
            PlayQueueReadySound(queue);
        }

        /// <summary>
        /// Example: current "A5", upcoming ["A6","A7"]; moving "A7" gives current "A7" and upcoming
        /// ["A5","A6"]. The queue it displaces goes to the front, not the back.
        /// </summary>
        private void OnMoveToCurrent(string queue)
        {
            if (string.IsNullOrEmpty(queue) || queue == CurrentPreparing)
                return;

            UpcomingQueues.Remove(queue);
            if (!string.IsNullOrEmpty(CurrentPreparing))
            {
                UpcomingQueues.Insert(0, CurrentPreparing);
            }
            CurrentPreparing = queue;
            RaisePropertyChanged(nameof(PreparingCount));
            SaveQueueData();
        }

        /// <summary>
        /// Drops the queue without moving it to ready and without touching ready timestamps. A
        /// cancelled current queue is replaced by the first upcoming one, as in OnMarkQueueAsReady.
        /// </summary>
        private void OnCancelQueue(string queue)
        {
            if (string.IsNullOrEmpty(queue))
                return;

            if (queue == CurrentPreparing)
            {
                if (UpcomingQueues.Count > 0)
                {
                    CurrentPreparing = UpcomingQueues[0];
                    UpcomingQueues.RemoveAt(0);
                }
                else
                {
                    CurrentPreparing = string.Empty;
                }
            }
            else
            {
                UpcomingQueues.Remove(queue);
            }

            RaisePropertyChanged(nameof(PreparingCount));
            SaveQueueData();
        }

        /// <summary>
        /// Runs synchronously on the UI dispatcher, so callers on other threads wait for the toast
        /// to be queued. A type other than the four listed shows nothing.
        /// </summary>
        public void ToastMessage(string msg, string type = "success")
        {
            Application.Current.Dispatcher.Invoke(() => {
                switch (type)
                {
                    case "success":
                        notifier.ShowSuccess(msg);
                        break;
                    case "info":
                        notifier.ShowInformation(msg);
                        break;
                    case "warning":
                        notifier.ShowWarning(msg);
                        break;
                    case "error":
                        notifier.ShowError(msg);
                        break;
                } });
        }

        /// <summary>
        /// Removes the oldest ready queue, which is the last item because new ready queues go in at
        /// index 0. An empty list returns before the click time is read, so clicks then do not arm
        /// the action. Example: clicks at 0 ms and 700 ms remove one queue; clicks at 0 ms and
        /// 1,200 ms only show the toast twice.
        /// </summary>
        private void OnClearOldestReady()
        {
            if (ReadyQueues.Count == 0)
                return;

            var now = DateTime.Now;
            var timeSinceLastClick = (now - _lastClearOldestClickTime).TotalMilliseconds;
            
            if (timeSinceLastClick <= DOUBLE_CLICK_THRESHOLD_MS)
            {
                // Double-click detected - proceed with action
                var removedQueue = ReadyQueues[ReadyQueues.Count - 1];
                ReadyQueues.RemoveAt(ReadyQueues.Count - 1);
                Helper.Utility.Instance.ReadyQueueTimestamps.Remove(removedQueue); // Remove timestamp
                SaveQueueData();
                // Reset to prevent triple-click
                _lastClearOldestClickTime = DateTime.MinValue;
            }
            else
            {
                // First click - show toast message
                _lastClearOldestClickTime = now;
                ToastMessage("DoubleClickToConfirm".Translate(), "success");
            }
        }

        /// <summary>
        /// Clears nothing itself. A confirmed double click only publishes
        /// QueueResetToShopTabViewModelRequestEvent, with "Manual Queue Display" as its text.
        /// </summary>
        private void OnResetQueues()
        {
            var now = DateTime.Now;
            var timeSinceLastClick = (now - _lastResetQueuesClickTime).TotalMilliseconds;
            
            if (timeSinceLastClick <= DOUBLE_CLICK_THRESHOLD_MS)
            {
                // Double-click detected - request queue reset
                _ea.GetEvent<QueueResetToShopTabViewModelRequestEvent>().Publish("Manual Queue Display");
            }
            else
            {
                // First click - show toast message
                _lastResetQueuesClickTime = now;
                ToastMessage("DoubleClickToConfirm".Translate(), "success");
            }
        }

        /// <summary>
        /// Handler for QueueResetRequestEvent. It empties every column and the shared ready
        /// timestamps and sets the counter to 0, so the next local save writes counter 1. It calls
        /// no SaveQueueData, so nothing is written or published here.
        /// </summary>
        private void OnScheduledQueueReset()
        {
            try
            {
                _queueCounter = 0;
                ReadyQueues.Clear();
                Helper.Utility.Instance.ReadyQueueTimestamps.Clear();
                UpcomingQueues.Clear();
                CurrentPreparing = string.Empty;
                RaisePropertyChanged(nameof(PreparingCount));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error handling scheduled queue reset");
            }
        }

        /// <summary>
        /// Only sets display fields. It reports enabled only when the flag is on and a time string
        /// is present.
        /// </summary>
        private void UpdateScheduledResetDisplay()
        {
            try
            {
                var settings = SolveNorettings?.ExtraSettingsObj;
                if (settings != null && settings.isEnableScheduledQueueReset && !string.IsNullOrEmpty(settings.scheduledQueueResetTime))
                {
                    ScheduledResetTime = settings.scheduledQueueResetTime;
                    IsScheduledResetEnabled = true;
                }
                else
                {
                    ScheduledResetTime = string.Empty;
                    IsScheduledResetEnabled = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error updating scheduled reset display");
            }
        }

        private void OnShowManageDialog()
        {
            // Toggles the bound management overlay; no other state changes.
            IsManageDialogOpen = true;
        }

        private void OnCloseManageDialog()
        {
            IsManageDialogOpen = false;
        }

        private void OnToggleSound()
        {
            // Goes through the property setter, so the new value is saved to settings.
            isEnableQueueSound = !isEnableQueueSound;
        }

        /// <summary>
        /// Opens the same numpad without setting _isAddingNewQueue, so an entered number is treated
        /// as a call for an existing queue.
        /// </summary>
        private void OnShowNumpad()
        {
            try
            {
                // Use QueueDisplayView's own numpad
                isOpenPLUNumpad = true;
                
                // Subscribe to queue numpad value entered event
                _ea.GetEvent<QueueNumPadValueEnteredEvent>().Subscribe(OnQueueNumPadValueEntered, ThreadOption.PublisherThread);

                var dialogParameters = new DialogParameters();
                dialogParameters.Add("Title", "EnterQueueNumber".Translate() + " (Ready)");
                
                _dialogService.ShowDialogSafe(nameof(Views.QueueNumPadView), dialogParameters, (r) => {
                    _ea.GetEvent<QueueNumPadValueEnteredEvent>().Unsubscribe(OnQueueNumPadValueEntered);
                    isOpenPLUNumpad = false;
                });
            }
            catch (Exception ex)
            {
                _ea.GetEvent<QueueNumPadValueEnteredEvent>().Unsubscribe(OnQueueNumPadValueEntered);
                isOpenPLUNumpad = false;
                Log.Error(ex, "QueueDisplayViewModel: Error showing numpad");
            }
        }

        /// <summary>
        /// Adds the receipt prefix, after removing the translated "NotShow" text from it, unless
        /// the value already starts with that prefix. Example: prefix "Q" turns "12" into "Q12" and
        /// keeps "Q12" as it is. An empty prefix matches every value, so the value is used
        /// unchanged. The prefix comes from the shared Utility settings, not from the
        /// SolveNorettings snapshot.
        /// </summary>
        private void OnQueueNumPadValueEntered(string value)
        {
            if (string.IsNullOrEmpty(value))
                return;

            // Format queue number with prefix if needed
            var prefix = Helper.Utility.Instance.SolveNorettings.QueueReceiptPrefix?.Replace("NotShow".Translate(), "") ?? "";
            var queueNumber = value.StartsWith(prefix) ? value : prefix + value;

            if (_isAddingNewQueue)
            {
                // Add new queue: move to preparing queue (to preparing column)
                bool isInReady = ReadyQueues != null && ReadyQueues.Contains(queueNumber);
                bool isInPreparing = (CurrentPreparing == queueNumber);
                bool isInUpcoming = (UpcomingQueues != null && UpcomingQueues.Contains(queueNumber));
                
                // A number already in the preparing or upcoming column is refused, so it never
                // appears twice there.
                if (isInPreparing || isInUpcoming)
                {
                    ToastMessage(string.Format("QueueAlreadyExistsMessage".Translate(), queueNumber), "warning");
                    return;
                }

                // Re-adding a ready queue takes it out of ready and drops its timestamp, so the
                // timeout check stops tracking it.
                if (isInReady)
                {
                    // Queue exists in ready column: remove from ready and put in preparing
                    ReadyQueues.Remove(queueNumber);
                    Helper.Utility.Instance.ReadyQueueTimestamps.Remove(queueNumber);
                    
                    if (string.IsNullOrEmpty(CurrentPreparing))
                    {
                        // No current queue, set as current preparing
                        CurrentPreparing = queueNumber;
                    }
                    else
                    {
                        // Move queue to upcoming instead of preparing
                        UpcomingQueues.Add(queueNumber);
                    }
                    RaisePropertyChanged(nameof(PreparingCount));
                    SaveQueueData();
                    
                    ToastMessage(string.Format("QueueMovedToPreparingMessage".Translate(), queueNumber), "success");
                    return;
                }

                // A new queue fills an empty preparing slot; otherwise it joins the end of the
                // upcoming list.
                if (string.IsNullOrEmpty(CurrentPreparing))
                {
                    // No current queue, set as current preparing
                    CurrentPreparing = queueNumber;
                }
                else
                {
                    // Add to upcoming queues instead of preparing
                    UpcomingQueues.Add(queueNumber);
                }
                RaisePropertyChanged(nameof(PreparingCount));
                SaveQueueData();
                ToastMessage(string.Format("QueueAddedMessage".Translate(), queueNumber), "success");
                return;
            }

            // Calling existing queue: check all columns
            bool isInReadyCol = ReadyQueues != null && ReadyQueues.Contains(queueNumber);
            bool isInPreparingCol = (CurrentPreparing == queueNumber);
            bool isInUpcomingCol = (UpcomingQueues != null && UpcomingQueues.Contains(queueNumber));

            // A call for a queue still being prepared or waiting makes it ready, which also speaks
            // it.
            if (isInPreparingCol || isInUpcomingCol)
            {
                // Move from preparing/upcoming queue to ready and call the queue
                OnMarkQueueAsReady(queueNumber);
                // OnMarkQueueAsReady already plays the sound if enabled
                return;
            }

            // A ready queue is only spoken again; its place and timestamp stay unchanged.
            if (isInReadyCol)
            {
                // Queue is ready. Call it again without changing status/order.
                PlayQueueReadySound(queueNumber);
                return;
            }

            // Queue not found in any column
            ToastMessage(string.Format("QueueNotFoundMessage".Translate(), queueNumber), "warning");
        }

        /// <summary>
        /// async void, so the setter does not wait for the write. ExtraSettingsObj is assigned back
        /// and the shared Utility settings are replaced before the extraSettings string is written
        /// to the database.
        /// </summary>
        private async void SaveQueueSoundSetting(bool enabled)
        {
            try
            {
                if (SolveNorettings != null && SolveNorettings.ExtraSettingsObj != null)
                {
                    var extraSettings = SolveNorettings.ExtraSettingsObj;
                    extraSettings.isEnableQueueSound = enabled;
                    SolveNorettings.ExtraSettingsObj = extraSettings;
                    Helper.Utility.Instance.SolveNorettings = SolveNorettings;
                    await DatabaseServices.SQLiteHelper.Instance.UpdateField("extraSettings", SolveNorettings.extraSettings);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error saving queue sound setting");
            }
        }

        /// <summary>
        /// async void: callers do not wait for the write, and exceptions are caught here. Nothing
        /// is saved or published when SolveNorettings or ExtraSettingsObj is null. Every column
        /// change calls this so the stored history and other terminals follow.
        /// </summary>
        private async void SaveQueueData()
        {
            try
            {
                if (SolveNorettings != null && SolveNorettings.ExtraSettingsObj != null)
                {
                    var extraSettings = SolveNorettings.ExtraSettingsObj;
                    if (extraSettings.queueDisplayHistory == null)
                    {
                        extraSettings.queueDisplayHistory = new QueueDisplayData();
                    }
                    
                    // Each local change advances the counter, so older data from another terminal,
                    // which carries a lower counter, is refused rather than applied over it.
                    extraSettings.queueDisplayHistory.queueCounter = ++_queueCounter;
                    // Copies go into new lists, so the stored history does not follow later edits
                    // to the bound collections.
                    extraSettings.queueDisplayHistory.currentPreparing = CurrentPreparing ?? string.Empty;
                    extraSettings.queueDisplayHistory.upcomingQueues = UpcomingQueues != null ? new List<string>(UpcomingQueues) : new List<string>();
                    extraSettings.queueDisplayHistory.readyQueues = ReadyQueues != null ? new List<string>(ReadyQueues) : new List<string>();
                    
                    SolveNorettings.ExtraSettingsObj = extraSettings;
                    // The shared Utility settings get the same object, so later readers there see
                    // this history.
                    Helper.Utility.Instance.SolveNorettings = SolveNorettings;
                    await DatabaseServices.SQLiteHelper.Instance.UpdateField("extraSettings", SolveNorettings.extraSettings);
                    
                    // Publish data to MQTT
                    PublishQueueData();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error saving queue data");
            }
        }

        /// <summary>
        /// Applies the history stored in the current SolveNorettings snapshot, with no counter
        /// check.
        /// </summary>
        private void RestoreQueueData()
        {
            if (SolveNorettings != null && SolveNorettings.ExtraSettingsObj != null && SolveNorettings.ExtraSettingsObj.queueDisplayHistory != null)
            {
                ApplyQueueData(SolveNorettings.ExtraSettingsObj.queueDisplayHistory);
            }
        }

        /// <summary>
        /// Takes on the incoming counter, so later local saves continue from it: data with counter
        /// 7 makes the next save write 8. The collections are cleared and refilled rather than
        /// replaced, so bindings keep the same instances. Ready timestamps are not rebuilt here.
        /// </summary>
        private void ApplyQueueData(QueueDisplayData queueData)
        {
            try
            {
                if (queueData == null)
                {
                    return;
                }

                // Update in-memory state (can accept newer data from MQTT)
                _queueCounter = queueData.queueCounter;
                CurrentPreparing = queueData.currentPreparing ?? string.Empty;
                
                UpcomingQueues.Clear();
                if (queueData.upcomingQueues != null)
                {
                    foreach (var q in queueData.upcomingQueues)
                    {
                        UpcomingQueues.Add(q);
                    }
                }
                
                ReadyQueues.Clear();
                if (queueData.readyQueues != null)
                {
                    foreach (var q in queueData.readyQueues)
                    {
                        ReadyQueues.Add(q);
                    }
                }
                
                RaisePropertyChanged(nameof(PreparingCount));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error applying queue data");
            }
        }

        /// <summary>
        /// MQTTQueueDisplayPublishEvent carries no payload, so the history is first placed on the
        /// shared Utility settings. The upgrade warning appears on every publish while the package
        /// flag is off and the account is not a demo.
        /// </summary>
        private void PublishQueueData()
        {
            try
            {
                Helper.Utility.Instance.SolveNorettings.ExtraSettingsObj.queueDisplayHistory = SolveNorettings?.ExtraSettingsObj?.queueDisplayHistory;
                _ea.GetEvent<MQTTQueueDisplayPublishEvent>().Publish();
                // Show upgrade warning if shop package doesn't have oblarex_extra_enable
                if (Helper.Utility.Instance.ShopPackageInfo != null && 
                    !Helper.Utility.Instance.ShopPackageInfo.oblarex_extra_enable &&
                    !Helper.Utility.Instance.isDemoAccount())
                {
                    Helper.Utility.Instance.AlertUpgradePackageWarning(DIALOG_HOST, "Queue Display");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error publishing queue data");
            }
        }

        /// <summary>
        /// async void; exceptions are logged, not returned. Nothing is spoken unless the settings
        /// snapshot has queue sound enabled.
        /// </summary>
        private async void PlayQueueReadySound(string queueNumber)
        {
            try
            {
                // Only play if enabled
                if (SolveNorettings != null && SolveNorettings.ExtraSettingsObj.isEnableQueueSound)
                {
                    if (_audioHelper == null)
                    {
                        _audioHelper = new solbeto.Helper.QueueAudioHelper();
                    }
                    await _audioHelper.SpeakQueueNumberAsync(queueNumber);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error playing queue sound");
            }
        }

        /// <summary>
        /// Repeats the spoken call from the ready column without changing order, timestamps or the
        /// counter.
        /// </summary>
        private void OnPlayReadyQueueSound(string queueNumber)
        {
            if (string.IsNullOrEmpty(queueNumber))
                return;

            // Call the queue (play sound) without changing its position
            PlayQueueReadySound(queueNumber);
        }

        /// <summary>
        /// Despite the command name, the queue goes into the empty preparing slot when there is
        /// one; otherwise it goes to the end of the upcoming list. Its ready timestamp is dropped.
        /// </summary>
        private void OnMoveReadyToUpcoming(string queueNumber)
        {
            if (string.IsNullOrEmpty(queueNumber))
                return;

            ReadyQueues.Remove(queueNumber);
            Helper.Utility.Instance.ReadyQueueTimestamps.Remove(queueNumber); // Remove timestamp
            // Move ready queue to preparing instead of upcoming
            if (string.IsNullOrEmpty(CurrentPreparing))
            {
                // No current queue, set as current preparing
                CurrentPreparing = queueNumber;
            }
            else
            {
                // Add to upcoming queues instead of preparing
                UpcomingQueues.Add(queueNumber);
            }
            RaisePropertyChanged(nameof(PreparingCount));
            SaveQueueData();
            
            ToastMessage(string.Format("QueueMovedToUpcomingMessage".Translate(), queueNumber), "success");
        }

        /// <summary>
        /// Removes the ready queue and its timestamp without moving it anywhere else.
        /// </summary>
        private void OnDeleteReadyQueue(string queueNumber)
        {
            if (string.IsNullOrEmpty(queueNumber))
                return;

            ReadyQueues.Remove(queueNumber);
            Helper.Utility.Instance.ReadyQueueTimestamps.Remove(queueNumber); // Remove timestamp
            SaveQueueData();
            
            ToastMessage(string.Format("QueueDeletedMessage".Translate(), queueNumber), "success");
        }

        /// <summary>
        /// Example: current "A5", upcoming ["A6","A7"] gives upcoming ["A7","A5"] and current "A6".
        /// With no upcoming queues, "A5" is added and then taken back as current, so the columns
        /// end unchanged while the save and toast still run.
        /// </summary>
        private void OnMoveCurrentToUpcoming()
        {
            if (string.IsNullOrEmpty(CurrentPreparing))
                return;

            string queueToMove = CurrentPreparing;
            
            // Add current to end of upcoming queues
            UpcomingQueues.Add(queueToMove);
            
            // Make upcoming[0] the new CurrentPreparing
            if (UpcomingQueues.Count > 0)
            {
                CurrentPreparing = UpcomingQueues[0];
                UpcomingQueues.RemoveAt(0);
            }
            else
            {
                CurrentPreparing = "";
            }
            
            RaisePropertyChanged(nameof(PreparingCount));
            SaveQueueData();
            
            ToastMessage(string.Format("QueueMovedToUpcomingMessage".Translate(), queueToMove), "success");
        }

        /// <summary>
        /// Compared with the lower-cased extension, so ".JPG" matches as well.
        /// </summary>
        private static readonly string[] SupportedImageExtensions = new string[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

        /// <summary>
        /// Reads the ads settings once when the dialog opens. Indicators are reset before the
        /// enabled check, so a collection exists even with ads off. An interval or width of 0 or
        /// less falls back to 5 seconds or 400 pixels. The slideshow timer is created only when at
        /// least one image was found.
        /// </summary>
        private void InitializeAds()
        {
            try
            {
                if (SolveNorettings == null || SolveNorettings.ExtraSettingsObj == null)
                {
                    return;
                }

                // Load ads settings
                isEnableQueueAds = SolveNorettings.ExtraSettingsObj.isEnableQueueAds;
                AdsImageIndicators = new ObservableCollection<AdsImageIndicator>();
                if (!isEnableQueueAds)
                {
                    return;
                }

                string folderPath = SolveNorettings.ExtraSettingsObj.queueAdsFolderPath;
                int intervalSeconds = SolveNorettings.ExtraSettingsObj.queueAdsIntervalSeconds;
                if (intervalSeconds <= 0) intervalSeconds = 5;

                int adsWidth = SolveNorettings.ExtraSettingsObj.queueAdsWidth;
                if (adsWidth <= 0) adsWidth = 400;
                AdsColumnWidth = adsWidth;

                // Stored numbers 0–3 map to None, Uniform, UniformToFill and Fill; any other
                // number uses Uniform.
                switch (SolveNorettings.ExtraSettingsObj.queueAdsStretchMode)
                {
                    case 0: AdsStretchMode = System.Windows.Media.Stretch.None; break;
                    case 1: AdsStretchMode = System.Windows.Media.Stretch.Uniform; break;
                    case 2: AdsStretchMode = System.Windows.Media.Stretch.UniformToFill; break;
                    case 3: AdsStretchMode = System.Windows.Media.Stretch.Fill; break;
                    default: AdsStretchMode = System.Windows.Media.Stretch.Uniform; break;
                }

                LoadAdsImages(folderPath);

                if (_adsImagePaths.Count > 0)
                {
                    // Create ads timer
                    _adsTimer = new System.Windows.Threading.DispatcherTimer(
                        TimeSpan.FromSeconds(intervalSeconds),
                        System.Windows.Threading.DispatcherPriority.Normal,
                        AdsTimer_Tick,
                        System.Windows.Threading.Dispatcher.CurrentDispatcher);
                    _adsTimer.IsEnabled = true;

                    // Show first image
                    _currentAdsIndex = 0;
                    ShowCurrentAdsImage();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error initializing ads");
            }
        }

        /// <summary>
        /// Resets the list and flags first, so a missing folder leaves no images shown as
        /// available. Example: a folder with "b.png", "a.JPG" and "c.txt" gives ["a.JPG","b.png"]
        /// and two indicators with index 0 active. A file-system error is logged and leaves the
        /// list empty.
        /// </summary>
        private void LoadAdsImages(string folderPath)
        {
            _adsImagePaths.Clear();
            HasAdsImages = false;
            HasMultipleAdsImages = false;

            if (string.IsNullOrEmpty(folderPath) || !System.IO.Directory.Exists(folderPath))
            {
                return;
            }

            try
            {
                var imageFiles = System.IO.Directory.GetFiles(folderPath)
                    .Where(f => SupportedImageExtensions.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f)
                    .ToList();

                _adsImagePaths = imageFiles;
                HasAdsImages = _adsImagePaths.Count > 0;
                HasMultipleAdsImages = _adsImagePaths.Count > 1;

                AdsImageIndicators = new ObservableCollection<AdsImageIndicator>();
                for (int i = 0; i < _adsImagePaths.Count; i++)
                {
                    AdsImageIndicators.Add(new AdsImageIndicator { Index = i, IsActive = (i == 0) });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error loading ads images");
            }
        }

        /// <summary>
        /// Example: with 3 images, index 2 wraps to 0. The count check keeps the modulo from
        /// dividing by zero.
        /// </summary>
        private void AdsTimer_Tick(object sender, EventArgs e)
        {
            if (_adsImagePaths.Count == 0)
                return;

            _currentAdsIndex = (_currentAdsIndex + 1) % _adsImagePaths.Count;
            ShowCurrentAdsImage();
        }

        /// <summary>
        /// OnLoad reads the whole file during EndInit, so the image file is not kept open
        /// afterwards. Freeze makes the bitmap read-only and usable from other threads. If the file
        /// is gone, the previous image and indicators stay. The change is raised on the collection
        /// property so bindings read the indicators again.
        /// </summary>
        private void ShowCurrentAdsImage()
        {
            try
            {
                if (_currentAdsIndex < 0 || _currentAdsIndex >= _adsImagePaths.Count)
                    return;

                string imagePath = _adsImagePaths[_currentAdsIndex];
                if (System.IO.File.Exists(imagePath))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(imagePath);
                    bitmap.EndInit();
                    bitmap.Freeze();

                    CurrentAdsImage = bitmap;

                    if (AdsImageIndicators != null)
                    {
                        for (int i = 0; i < AdsImageIndicators.Count; i++)
                        {
                            AdsImageIndicators[i].IsActive = (i == _currentAdsIndex);
                        }
                        
                        RaisePropertyChanged(nameof(AdsImageIndicators));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error showing ads image");
            }
        }

        /// <summary>
        /// The dialog can always be closed.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Undoes every subscription made in OnDialogOpened and stops all three timers; stopped
        /// timers stop calling into this view model. The numpad event is not listed here because
        /// the numpad close callbacks remove that subscription.
        /// </summary>
        public void OnDialogClosed()
        {
            // Unsubscribe from events
            _ea.GetEvent<QueueDisplayDataUpdatedEvent>().Unsubscribe(OnQueueDisplayDataUpdated);
            _ea.GetEvent<MQTTQueueDisplayAllQueuesUpdateEvent>().Unsubscribe(OnMQTTQueueDisplayAllQueuesUpdate);
            _ea.GetEvent<QueueDisplaySettingsSentEvent>().Unsubscribe(OnQueueDisplaySettingsUpdated);
            _ea.GetEvent<CloseQueueDisplayEvent>().Unsubscribe(OnCloseQueueDisplay);
            _ea.GetEvent<QueueResetRequestEvent>().Unsubscribe(OnScheduledQueueReset);

            // Stop timer
            if (_timer != null)
            {
                _timer.Stop();
                _timer = null;
            }

            // Stop timeout timer
            if (_timeoutTimer != null)
            {
                _timeoutTimer.Stop();
                _timeoutTimer = null;
            }

            // Stop ads timer
            if (_adsTimer != null)
            {
                _adsTimer.Stop();
                _adsTimer = null;
            }

            // Dispose audio helper
            if (_audioHelper != null)
            {
                _audioHelper.Dispose();
                _audioHelper = null;
            }
        }

        /// <summary>
        /// Reloads the settings snapshot and applies its stored history directly, with no counter
        /// comparison, unlike OnMQTTQueueDisplayAllQueuesUpdate.
        /// </summary>
        private void OnQueueDisplayDataUpdated()
        {
            try
            {
                // Reload settings to get latest values
                SolveNorettings = Helper.Utility.Instance.SolveNorettings;
                
                // Restore ready queues and upcoming queues from settings (including order)
                RestoreQueueData();
                // Show upgrade warning if shop package doesn't have oblarex_extra_enable
                if (Helper.Utility.Instance.ShopPackageInfo != null && 
                    !Helper.Utility.Instance.ShopPackageInfo.oblarex_extra_enable &&
                    !Helper.Utility.Instance.isDemoAccount())
                {
                    Helper.Utility.Instance.AlertUpgradePackageWarning(DIALOG_HOST, "Queue Display");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error handling queue data update event");
            }
        }

        /// <summary>
        /// Example with local counter 10: data at 8 is ignored; data at 10 or 12 is applied, and
        /// the local counter becomes that value. Data at 0 or below always passes, so a sender that
        /// has just reset still overwrites this display.
        /// </summary>
        private void OnMQTTQueueDisplayAllQueuesUpdate(QueueDisplayData data)
        {
            try
            {
                if (data == null)
                    return;

                // Check counter: if received counter is less than current counter, ignore this data
                // This prevents old data from overwriting newer changes from the sender
                if (data.queueCounter < _queueCounter && data.queueCounter > 0)
                {
                    return; // Ignore older data
                }

                ApplyQueueData(data);
                // Show upgrade warning if shop package doesn't have oblarex_extra_enable
                if (Helper.Utility.Instance.ShopPackageInfo != null && 
                    !Helper.Utility.Instance.ShopPackageInfo.oblarex_extra_enable &&
                    !Helper.Utility.Instance.isDemoAccount())
                {
                    Helper.Utility.Instance.AlertUpgradePackageWarning(DIALOG_HOST, "Queue Display");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error handling MQTT all queues update");
            }
        }

        /// <summary>
        /// Applies changed settings while the dialog is open. Sound is written to the backing
        /// field, so reloading does not save it again. A slideshow that is already running with
        /// images only gets its new interval and keeps its old image list. Turning ads off stops
        /// the timer, and the width getter then returns 0.
        /// </summary>
        private void OnQueueDisplaySettingsUpdated()
        {
            try
            {
                SolveNorettings = Helper.Utility.Instance.SolveNorettings;
                if (SolveNorettings != null && SolveNorettings.ExtraSettingsObj != null)
                {
                    _isEnableQueueSound = SolveNorettings.ExtraSettingsObj.isEnableQueueSound;
                    RaisePropertyChanged(nameof(isEnableQueueSound));
                    
                    // Update font size level (default to 2 if not set or invalid)
                    var fontSizeLevel = SolveNorettings.ExtraSettingsObj.queueDisplayFontSizeLevel;
                    if (fontSizeLevel < 1 || fontSizeLevel > 3)
                    {
                        fontSizeLevel = 2;
                    }
                    FontSizeLevel = fontSizeLevel;

                    // Update scheduled reset display
                    UpdateScheduledResetDisplay();

                    // Update ads settings
                    bool wasEnableAds = isEnableQueueAds;
                    isEnableQueueAds = SolveNorettings.ExtraSettingsObj.isEnableQueueAds;

                    if (isEnableQueueAds)
                    {
                        int adsWidth = SolveNorettings.ExtraSettingsObj.queueAdsWidth;
                        if (adsWidth <= 0) adsWidth = 400;
                        AdsColumnWidth = adsWidth;
                        RaisePropertyChanged(nameof(AdsColumnWidth));

                        switch (SolveNorettings.ExtraSettingsObj.queueAdsStretchMode)
                        {
                            case 0: AdsStretchMode = System.Windows.Media.Stretch.None; break;
                            case 1: AdsStretchMode = System.Windows.Media.Stretch.Uniform; break;
                            case 2: AdsStretchMode = System.Windows.Media.Stretch.UniformToFill; break;
                            case 3: AdsStretchMode = System.Windows.Media.Stretch.Fill; break;
                            default: AdsStretchMode = System.Windows.Media.Stretch.Uniform; break;
                        }

                        string folderPath = SolveNorettings.ExtraSettingsObj.queueAdsFolderPath;
                        int intervalSeconds = SolveNorettings.ExtraSettingsObj.queueAdsIntervalSeconds;
                        if (intervalSeconds <= 0) intervalSeconds = 5;

                        // Update interval if timer exists
                        if (_adsTimer != null)
                        {
                            _adsTimer.Interval = TimeSpan.FromSeconds(intervalSeconds);
                        }

                        // Reload images if ads were just enabled or no images are loaded
                        if (!wasEnableAds || !HasAdsImages)
                        {
                            LoadAdsImages(folderPath);
                            if (_adsImagePaths.Count > 0)
                            {
                                // Create timer if it doesn't exist
                                if (_adsTimer == null)
                                {
                                    _adsTimer = new System.Windows.Threading.DispatcherTimer(
                                        TimeSpan.FromSeconds(intervalSeconds),
                                        System.Windows.Threading.DispatcherPriority.Normal,
                                        AdsTimer_Tick,
                                        System.Windows.Threading.Dispatcher.CurrentDispatcher);
                                    _adsTimer.IsEnabled = true;
                                }
                                
                                _currentAdsIndex = 0;
                                ShowCurrentAdsImage();
                            }
                        }
                    }
                    else
                    {
                        // Stop ads timer if disabled
                        if (_adsTimer != null)
                        {
                            _adsTimer.Stop();
                            _adsTimer = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueDisplayViewModel: Error handling queue display settings update event");
            }
        }

        /// <summary>
        /// The order matters. Settings load first, because ads, restore and publish all read
        /// SolveNorettings. The stored history is restored and published before the subscriptions
        /// start. InitialQueueCounter, when given, replaces the counter that RestoreQueueData took
        /// from the stored history.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            // Load SolveNorettings from Utility instance
            SolveNorettings = Helper.Utility.Instance.SolveNorettings;
            if (SolveNorettings != null && SolveNorettings.ExtraSettingsObj != null)
            {
                _isEnableQueueSound = SolveNorettings.ExtraSettingsObj.isEnableQueueSound;
                RaisePropertyChanged(nameof(isEnableQueueSound));
                
                // Update font size level (default to 2 if not set or invalid)
                var fontSizeLevel = SolveNorettings.ExtraSettingsObj.queueDisplayFontSizeLevel;
                if (fontSizeLevel < 1 || fontSizeLevel > 3)
                {
                    fontSizeLevel = 2;
                }
                FontSizeLevel = fontSizeLevel;
                
                // Update scheduled reset display
                UpdateScheduledResetDisplay();
            }

            // Initialize ads
            InitializeAds();

            // Restore queue data
            RestoreQueueData();

            // Publish queue display data after settings are loaded
            PublishQueueData();

            // Subscribe to events
            _ea.GetEvent<QueueDisplayDataUpdatedEvent>().Subscribe(OnQueueDisplayDataUpdated, ThreadOption.UIThread);
            _ea.GetEvent<MQTTQueueDisplayAllQueuesUpdateEvent>().Subscribe(OnMQTTQueueDisplayAllQueuesUpdate, ThreadOption.UIThread);
            _ea.GetEvent<QueueDisplaySettingsSentEvent>().Subscribe(OnQueueDisplaySettingsUpdated, ThreadOption.UIThread);
            _ea.GetEvent<CloseQueueDisplayEvent>().Subscribe(OnCloseQueueDisplay, ThreadOption.UIThread);
            _ea.GetEvent<QueueResetRequestEvent>().Subscribe(OnScheduledQueueReset, ThreadOption.UIThread);

            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }

            // Get initial queue counter from parameters if provided
            if (parameters.ContainsKey("InitialQueueCounter"))
            {
                // Overrides the counter restored above, so the next save writes this value plus
                // one.
                _queueCounter = parameters.GetValue<int>("InitialQueueCounter");
            }

            // Initialize date/time display
            var now = DateTime.Now;
            CurrentDateTime = now.ToString("dd/MM/yyyy HH:mm:ss");
            CurrentDate = now.ToString("dd/MM/yyyy");
            CurrentTime = now.ToString("HH:mm:ss");
        }
    }
}
