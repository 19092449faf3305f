/*
 * Backs a Prism dialog that edits the queue display settings kept in the ExtraSettingsObj of
 * Utility.Instance.SolveNorettings. OnDialogOpened calls LoadSettings, which rebuilds the monitor
 * dropdown from Screen.AllScreens with a leading disable entry and copies stored values into
 * bindable properties, using defaults for missing or out-of-range values. Toggle commands flip
 * boolean properties, and turning the queue system off through its setter also resets several
 * dependent options. Save and Apply both run SaveSettingsAsync, which normalizes the edited
 * values, writes them into the shared settings object, persists it with SQLiteHelper and publishes
 * QueueDisplaySettingsSentEvent; Save then closes the dialog while Apply leaves it open. Three
 * small item classes hold dropdown entries pairing a numeric code or screen with a display name.
 */
using Dapper;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System.Windows.Media;
using solbeto.Model;
using OpenCvSharp.Flann;
using System.Windows.Forms;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Represents a screen option for the Queue Display dropdown.
    /// </summary>
    public class QueueScreenItem
    {
        /// <summary>
        /// For the disable entry this holds the translated label; for real monitors it holds the
        /// screen's device name, which SaveSettingsAsync stores and LoadSettings matches against on
        /// the next open.
        /// </summary>
        public string DeviceName { get; set; }
        /// <summary>
        /// Left null on the disable entry; set only on entries built from Screen.AllScreens.
        /// </summary>
        public Screen Screen { get; set; }

        /// <summary>
        /// True for the special "Disable" entry; false for actual screens.
        /// </summary>
        public bool IsDisableOption { get; set; }
    }

    /// <summary>
    /// Represents a font size level option with user-friendly display name.
    /// </summary>
    public class FontSizeLevelItem
    {
        /// <summary>
        /// Level value: 1 = Small, 2 = Medium, 3 = Large.
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// Display name for the dropdown (e.g., Small, Medium, Large).
        /// </summary>
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Represents an ads stretch mode option with user-friendly display name.
    /// </summary>
    public class AdsStretchModeItem
    {
        /// <summary>
        /// Mode value: 0 = None, 1 = Uniform, 2 = UniformToFill, 3 = Fill.
        /// </summary>
        public int Mode { get; set; }

        /// <summary>
        /// Display name for the dropdown.
        /// </summary>
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Holds the dialog's working copy of the settings in bindable properties; nothing reaches the
    /// shared settings object or the database until SaveSettingsAsync runs from Save or Apply.
    /// </summary>
    public class QueueDisplaySettingsViewModel : BindableBase, IDialogAware
    {
        private string _title = "Queue Display Settings";
        /// <summary>
        /// Passed to ShowAlertDialogAsync so the alert refusing the queue system is shown on this
        /// dialog's host.
        /// </summary>
        private const string DIALOG_HOST = "QueueDisplaySettingsDialogHost";

        /// <summary>
        /// Used only to publish QueueDisplaySettingsSentEvent once SaveSettingsAsync has written
        /// the settings.
        /// </summary>
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;

        private bool _isEnableQueueSystem;
        private bool _isEnableQueueSound;
        private bool _showQueueBarCodeInOrderReceipt;
        private bool _showQueueBarCodeInOrderLabel;
        private bool _isPreparingFirstMode;
        private string _queueBarcodePrefix;
        private int _readyQueueTimeoutMinutes;
        /// <summary>
        /// Filled in the constructor with the whole minutes 0 through 60.
        /// </summary>
        private ObservableCollection<int> _timeoutOptions;

        // Dynamic dropdown options and selection
        private ObservableCollection<QueueScreenItem> _screenList;
        /// <summary>
        /// Null until LoadSettings runs; SaveSettingsAsync treats null the same as the disable
        /// entry and stores an empty screen name.
        /// </summary>
        private QueueScreenItem _selectedScreen;

        public ObservableCollection<QueueScreenItem> ScreenList
        {
            get { return _screenList; }
            set { SetProperty(ref _screenList, value, nameof(ScreenList)); }
        }

        public QueueScreenItem SelectedScreen
        {
            get { return _selectedScreen; }
            set { SetProperty(ref _selectedScreen, value, nameof(SelectedScreen)); }
        }

        // Font size level options for dropdown (Level Based Display)
        private ObservableCollection<FontSizeLevelItem> _fontSizeLevelOptions;
        /// <summary>
        /// Null means no level chosen; SaveSettingsAsync then stores level 2.
        /// </summary>
        private FontSizeLevelItem _selectedFontSizeLevel;

        public ObservableCollection<FontSizeLevelItem> FontSizeLevelOptions
        {
            get { return _fontSizeLevelOptions; }
            set { SetProperty(ref _fontSizeLevelOptions, value, nameof(FontSizeLevelOptions)); }
        }

        public FontSizeLevelItem SelectedFontSizeLevel
        {
            get { return _selectedFontSizeLevel; }
            set { SetProperty(ref _selectedFontSizeLevel, value, nameof(SelectedFontSizeLevel)); }
        }

        // Scheduled Queue Reset Properties (Time-Based Functionality)
        private bool _isEnableScheduledQueueReset;
        /// <summary>
        /// Only the hour and minute survive a save, because FormatTimeString writes the value as
        /// HH:mm and drops the date.
        /// </summary>
        private DateTime? _scheduledQueueResetTime;

        // Queue Ads Display Properties (External Media Playback)
        private bool _isEnableQueueAds;
        private string _queueAdsFolderPath;
        private int _queueAdsIntervalSeconds;
        private ObservableCollection<int> _adsIntervalOptions;

        // Queue Ads Width Properties (Adaptive Media Layout)
        private string _queueAdsWidthText;
        /// <summary>
        /// Bounds applied by GetValidatedAdsWidth at save time; the text box itself accepts any
        /// text until then.
        /// </summary>
        private const int MIN_ADS_WIDTH = 50;
        private const int MAX_ADS_WIDTH = 2500;
        /// <summary>
        /// Also used by LoadSettings when the stored width is zero or negative.
        /// </summary>
        private const int DEFAULT_ADS_WIDTH = 450;

        // Queue Ads Stretch Mode Properties (Flexible Media Scaling Modes)
        private ObservableCollection<AdsStretchModeItem> _adsStretchModeOptions;
        /// <summary>
        /// Null means no mode chosen; SaveSettingsAsync then stores mode 1.
        /// </summary>
        private AdsStretchModeItem _selectedAdsStretchMode;

        private DelegateCommand _toggleEnableQueueSystemCommand;
        private DelegateCommand _toggleEnableQueueSoundCommand;
        private DelegateCommand _toggleShowQueueBarCodeInOrderReceiptCommand;
        private DelegateCommand _toggleShowQueueBarCodeInOrderLabelCommand;
        private DelegateCommand _togglePreparingFirstModeCommand;
        private DelegateCommand _toggleEnableScheduledQueueResetCommand;
        private DelegateCommand _toggleEnableQueueAdsCommand;
        private DelegateCommand _browseAdsFolderCommand;
        private DelegateCommand _cancelCommand;
        private DelegateCommand _saveCommand;
        private DelegateCommand _applyCommand;
        private DelegateCommand _openHelpLinkCommand;

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Every change, whether from the binding, the toggle command or LoadSettings, passes
        /// through the checks in this setter.
        /// </summary>
        public bool isEnableQueueSystem
        {
            get { return _isEnableQueueSystem; }
            set
            {
                // The settings are read again on each set, so the refusal below follows the
                // current value of isEnableMQTTPOSPOS.
                var settings = Utility.Instance.SolveNorettings;

                // Only turning the system on can be refused; the alert is started without awaiting
                // it, and the return leaves the backing field unchanged so no change notification
                // is raised.
                if (settings.isEnableMQTTPOSPOS && value)
                {
                    Utility.Instance.ShowAlertDialogAsync(
                        "QueueDisplayNotSupportedInEMenu".Translate(),
                        "",
                        "",
                        DIALOG_HOST);
                    return;
                }

                SetProperty(ref _isEnableQueueSystem, value);

                // Turning the system off switches sound back on and turns off both barcode
                // options, the scheduled reset and the ads; the prefix, timeout, status mode, font
                // size, width and screen keep their values. LoadSettings assigns this property
                // before the dependent ones, so their stored values then overwrite this cascade.
                if (!value)
                {
                    isEnableQueueSound = true;
                    showQueueBarCodeInOrderReceipt = false;
                    showQueueBarCodeInOrderLabel = false;
                    isEnableScheduledQueueReset = false;
                    isEnableQueueAds = false;
                }
            }
        }
        public bool isEnableQueueSound
        {
            get { return _isEnableQueueSound; }
            set { SetProperty(ref _isEnableQueueSound, value); }
        }
        public bool showQueueBarCodeInOrderReceipt
        {
            get { return _showQueueBarCodeInOrderReceipt; }
            set { SetProperty(ref _showQueueBarCodeInOrderReceipt, value); }
        }

        public bool showQueueBarCodeInOrderLabel
        {
            get { return _showQueueBarCodeInOrderLabel; }
            set { SetProperty(ref _showQueueBarCodeInOrderLabel, value); }
        }

        public bool isPreparingFirstMode
        {
            get { return _isPreparingFirstMode; }
            set { SetProperty(ref _isPreparingFirstMode, value); }
        }

        public string queueBarcodePrefix
        {
            get { return _queueBarcodePrefix; }
            set { SetProperty(ref _queueBarcodePrefix, value); }
        }

        public int readyQueueTimeoutMinutes
        {
            get { return _readyQueueTimeoutMinutes; }
            set { SetProperty(ref _readyQueueTimeoutMinutes, value); }
        }
        public ObservableCollection<int> TimeoutOptions
        {
            get { return _timeoutOptions; }
            // Raises the same notification as nameof(TimeoutOptions) would.
            set { SetProperty(ref _timeoutOptions, value, "TimeoutOptions"); }
        }

        public bool isEnableScheduledQueueReset
        {
            get { return _isEnableScheduledQueueReset; }
            set { SetProperty(ref _isEnableScheduledQueueReset, value, nameof(isEnableScheduledQueueReset)); }
        }

        /// <summary>
        /// Null is allowed; LoadSettings yields null for a stored time that fails to parse, and
        /// saving then writes "00:00".
        /// </summary>
        public DateTime? ScheduledQueueResetTime
        {
            get { return _scheduledQueueResetTime; }
            set { SetProperty(ref _scheduledQueueResetTime, value, nameof(ScheduledQueueResetTime)); }
        }

        public bool isEnableQueueAds
        {
            get { return _isEnableQueueAds; }
            set { SetProperty(ref _isEnableQueueAds, value, nameof(isEnableQueueAds)); }
        }

        public string queueAdsFolderPath
        {
            get { return _queueAdsFolderPath; }
            set { SetProperty(ref _queueAdsFolderPath, value, nameof(queueAdsFolderPath)); }
        }

        /// <summary>
        /// Saved as 5 when zero or negative; a stored value outside AdsIntervalOptions is loaded as
        /// it stands.
        /// </summary>
        public int queueAdsIntervalSeconds
        {
            get { return _queueAdsIntervalSeconds; }
            set { SetProperty(ref _queueAdsIntervalSeconds, value, nameof(queueAdsIntervalSeconds)); }
        }

        public ObservableCollection<int> AdsIntervalOptions
        {
            get { return _adsIntervalOptions; }
            set { SetProperty(ref _adsIntervalOptions, value, nameof(AdsIntervalOptions)); }
        }

        /// <summary>
        /// Queue Ads Width Text - User input text box value for ads container width in pixels.
        /// Allows free editing by admin with hard limits applied on save.
        /// </summary>
        public string queueAdsWidthText
        {
            get { return _queueAdsWidthText; }
            set { SetProperty(ref _queueAdsWidthText, value, nameof(queueAdsWidthText)); }
        }

        /// <summary>
        /// Queue Ads Stretch Mode Options - Dropdown options for ads media scaling.
        /// Contains 4 modes: None, Uniform, UniformToFill, Fill.
        /// </summary>
        public ObservableCollection<AdsStretchModeItem> AdsStretchModeOptions
        {
            get { return _adsStretchModeOptions; }
            set { SetProperty(ref _adsStretchModeOptions, value, nameof(AdsStretchModeOptions)); }
        }

        /// <summary>
        /// Selected Ads Stretch Mode - Currently selected stretch mode item.
        /// </summary>
        public AdsStretchModeItem SelectedAdsStretchMode
        {
            get { return _selectedAdsStretchMode; }
            set { SetProperty(ref _selectedAdsStretchMode, value, nameof(SelectedAdsStretchMode)); }
        }

        /// <summary>
        /// Raised by OnCancel and OnSave with the button result that the dialog service receives
        /// when the dialog closes.
        /// </summary>
        public event Action<IDialogResult> RequestClose;


        /// <summary>
        /// Each command is created on first access and cached in its field, so every later binding
        /// gets the same instance.
        /// </summary>
        public DelegateCommand ToggleEnableQueueSystemCommand => _toggleEnableQueueSystemCommand ?? (_toggleEnableQueueSystemCommand = new DelegateCommand(OnToggleEnableQueueSystem));
        public DelegateCommand ToggleEnableQueueSoundCommand => _toggleEnableQueueSoundCommand ?? (_toggleEnableQueueSoundCommand = new DelegateCommand(OnToggleEnableQueueSound));
        public DelegateCommand ToggleShowQueueBarCodeInOrderReceiptCommand => _toggleShowQueueBarCodeInOrderReceiptCommand ?? (_toggleShowQueueBarCodeInOrderReceiptCommand = new DelegateCommand(OnToggleShowQueueBarCodeInOrderReceipt));
        public DelegateCommand ToggleShowQueueBarCodeInOrderLabelCommand => _toggleShowQueueBarCodeInOrderLabelCommand ?? (_toggleShowQueueBarCodeInOrderLabelCommand = new DelegateCommand(OnToggleShowQueueBarCodeInOrderLabel));
        public DelegateCommand TogglePreparingFirstModeCommand => _togglePreparingFirstModeCommand ?? (_togglePreparingFirstModeCommand = new DelegateCommand(OnTogglePreparingFirstMode));
        public DelegateCommand ToggleEnableScheduledQueueResetCommand => _toggleEnableScheduledQueueResetCommand ?? (_toggleEnableScheduledQueueResetCommand = new DelegateCommand(OnToggleEnableScheduledQueueReset));

        /// <summary>
        /// Command to toggle Queue Ads feature on/off.
        /// </summary>
        public DelegateCommand ToggleEnableQueueAdsCommand => _toggleEnableQueueAdsCommand ?? (_toggleEnableQueueAdsCommand = new DelegateCommand(OnToggleEnableQueueAds));

        /// <summary>
        /// Command to browse and select the ads folder using FolderBrowserDialog.
        /// </summary>
        public DelegateCommand BrowseAdsFolderCommand => _browseAdsFolderCommand ?? (_browseAdsFolderCommand = new DelegateCommand(OnBrowseAdsFolder));
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave));
        public DelegateCommand ApplyCommand => _applyCommand ?? (_applyCommand = new DelegateCommand(OnApply));
        public DelegateCommand OpenHelpLinkCommand => _openHelpLinkCommand ?? (_openHelpLinkCommand = new DelegateCommand(OnOpenHelpLink));

        /// <summary>
        /// Fills the fixed option lists once per instance; the screen list starts empty and is
        /// rebuilt by LoadSettings on every open.
        /// </summary>
        public QueueDisplaySettingsViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;

            ScreenList = new ObservableCollection<QueueScreenItem>();
            TimeoutOptions = new ObservableCollection<int>();
            // The bound is inclusive, giving 61 entries from 0 up to 60.
            for (int i = 0; i <= 60; i++)
            {
                TimeoutOptions.Add(i);
            }

            // Initialize font size level options (Level Based Display)
            FontSizeLevelOptions = new ObservableCollection<FontSizeLevelItem>
            {
                new FontSizeLevelItem { Level = 1, DisplayName = "QueueFontSizeSmall".Translate() },
                new FontSizeLevelItem { Level = 2, DisplayName = "QueueFontSizeMedium".Translate() },
                new FontSizeLevelItem { Level = 3, DisplayName = "QueueFontSizeLarge".Translate() }
            };

            // Initialize ads interval options
            AdsIntervalOptions = new ObservableCollection<int> { 3, 5, 7, 10, 15, 20, 30 };

            // Initialize ads stretch mode options (Flexible Media Scaling Modes)
            AdsStretchModeOptions = new ObservableCollection<AdsStretchModeItem>
            {
                new AdsStretchModeItem { Mode = 0, DisplayName = "QueueAdsStretchNone".Translate() },
                new AdsStretchModeItem { Mode = 1, DisplayName = "QueueAdsStretchUniform".Translate() },
                new AdsStretchModeItem { Mode = 2, DisplayName = "QueueAdsStretchUniformToFill".Translate() },
                new AdsStretchModeItem { Mode = 3, DisplayName = "QueueAdsStretchFill".Translate() }
            };
        }


        /// <summary>
        /// Goes through the property setter, so the refusal and the off cascade there apply to the
        /// toggle as well.
        /// </summary>
        private void OnToggleEnableQueueSystem()
        {
            isEnableQueueSystem = !isEnableQueueSystem;
        }

        private void OnToggleEnableQueueSound()
        {
            isEnableQueueSound = !isEnableQueueSound;
        }

        private void OnToggleShowQueueBarCodeInOrderReceipt()
        {
            showQueueBarCodeInOrderReceipt = !showQueueBarCodeInOrderReceipt;
        }

        private void OnToggleShowQueueBarCodeInOrderLabel()
        {
            showQueueBarCodeInOrderLabel = !showQueueBarCodeInOrderLabel;
        }

        private void OnTogglePreparingFirstMode()
        {
            isPreparingFirstMode = !isPreparingFirstMode;
        }

        private void OnToggleEnableScheduledQueueReset()
        {
            isEnableScheduledQueueReset = !isEnableScheduledQueueReset;
        }

        private void OnToggleEnableQueueAds()
        {
            isEnableQueueAds = !isEnableQueueAds;
        }

        private void OnBrowseAdsFolder()
        {
            // The using block disposes the WinForms folder dialog whether or not a folder was
            // chosen.
            using (var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Set dialog properties
                folderBrowserDialog.Description = "QueueAdsSelectFolder".Translate();
                folderBrowserDialog.ShowNewFolderButton = true;

                // If current path is set and exists, use it as initial selection
                if (!string.IsNullOrEmpty(queueAdsFolderPath) && Directory.Exists(queueAdsFolderPath))
                {
                    // The current path is preset only while it still exists on disk; otherwise the
                    // dialog opens at its own default location.
                    folderBrowserDialog.SelectedPath = queueAdsFolderPath;
                }

                // Show dialog and update path if user selects a folder
                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Set the selected folder path
                    queueAdsFolderPath = folderBrowserDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Closes without saving; edits stay only in this view model and LoadSettings replaces them
        /// from the stored settings on the next open.
        /// </summary>
        private void OnCancel()
        {
            RequestClose?.Invoke(new Prism.Services.Dialogs.DialogResult(ButtonResult.Cancel));
        }

        private void OnOpenHelpLink()
        {
            // UseShellExecute hands the address to the operating system so it opens in the default
            // browser instead of being run as a program.
            Process.Start(new ProcessStartInfo("https://www.youtube.com/watch?v=ExJBGJfZwm4") { UseShellExecute = true });
        }

        /// <summary>
        /// Validates and enforces Queue Ads Width limits (Adaptive Media Layout).
        /// If less than 50, sets to 50. If more than 2500, sets to 2500.
        /// If empty or non-numeric, sets to default 450.
        /// </summary>
        private int GetValidatedAdsWidth()
        {
            // Starting from the default means empty, null or non-numeric text ends as 450.
            int validatedWidth = DEFAULT_ADS_WIDTH;

            // TryParse fails on empty text, letters, decimals such as "300.5" and numbers beyond
            // the int range, all of which leave the default in place.
            if (int.TryParse(queueAdsWidthText, out int parsedWidth))
            {
                // Values are clamped: "30" becomes 50, "-5" becomes 50, "3000" becomes 2500, and
                // "800" stays 800.
                if (parsedWidth < MIN_ADS_WIDTH)
                {
                    validatedWidth = MIN_ADS_WIDTH;
                }
                else if (parsedWidth > MAX_ADS_WIDTH)
                {
                    validatedWidth = MAX_ADS_WIDTH;
                }
                else
                {
                    validatedWidth = parsedWidth;
                }
            }

            // Ensure text box is synchronized with validated value
            queueAdsWidthText = validatedWidth.ToString();

            // Before returning, the text box was overwritten with the clamped value, so after a
            // save with "3000" the field shows "2500".
            return validatedWidth;
        }

        /// <summary>
        /// Turns a stored "HH:mm" string into a DateTime for the time picker, or null when the text
        /// is blank or does not match.
        /// </summary>
        private static DateTime? ParseTimeString(string hhmm)
        {
            if (string.IsNullOrWhiteSpace(hhmm))
            {
                return null;
            }

            DateTime parsedTime;
            // Exact format with a two-digit 24-hour clock: "07:30" parses, while "7:30" or
            // "07:30:00" gives null. With no date in the format, the result carries the current
            // date.
            if (DateTime.TryParseExact(
                hhmm,
                "HH:mm",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out parsedTime))
            {
                return parsedTime;
            }

            return null;
        }

        /// <summary>
        /// The inverse of ParseTimeString; a null time is written as midnight, the same value
        /// LoadSettings uses as the default.
        /// </summary>
        private static string FormatTimeString(DateTime? value)
        {
            if (!value.HasValue)
            {
                return "00:00";
            }

            return value.Value.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rebuilds every queue field of ExtraSettings from the dialog and writes it back. If
        /// SolveNorettings is null, nothing is saved and no event is published, yet OnSave still
        /// closes with OK.
        /// </summary>
        private async Task SaveSettingsAsync()
        {
            // When this is null the whole method does nothing, so neither the database write nor
            // the event happens.
            var posSettings = Utility.Instance.SolveNorettings;
            if (posSettings != null)
            {
                // Reuses the existing settings object when there is one, so fields this dialog
                // does not touch keep their values.
                var extraSettings = posSettings.ExtraSettingsObj ?? new ExtraSettings();

                extraSettings.isEnableQueueSystem = isEnableQueueSystem;
                extraSettings.isEnableQueueSound = isEnableQueueSound;
                extraSettings.showQueueBarCodeInOrderReceipt = showQueueBarCodeInOrderReceipt;
                extraSettings.showQueueBarCodeInOrderLabel = showQueueBarCodeInOrderLabel;
                // A blank prefix is saved as "PQ", the same default LoadSettings shows.
                extraSettings.queueBarcodePrefix = string.IsNullOrWhiteSpace(queueBarcodePrefix) ? "PQ" : queueBarcodePrefix;
                extraSettings.readyQueueTimeoutMinutes = readyQueueTimeoutMinutes;

                // Status mode 2 means preparing-first and 1 means the other mode; LoadSettings
                // reads only the value 2 back as preparing-first.
                extraSettings.queueStatusUpdateMode = isPreparingFirstMode ? 2 : 1;

                // Persist font size level (Level Based Display)
                extraSettings.queueDisplayFontSizeLevel = SelectedFontSizeLevel != null ? SelectedFontSizeLevel.Level : 2;

                // Persist Scheduled Queue Reset settings (Time-Based Functionality)
                extraSettings.isEnableScheduledQueueReset = isEnableScheduledQueueReset;
                extraSettings.scheduledQueueResetTime = FormatTimeString(ScheduledQueueResetTime);

                // Persist Queue Ads Display settings (External Media Playback)
                extraSettings.isEnableQueueAds = isEnableQueueAds;
                extraSettings.queueAdsFolderPath = queueAdsFolderPath ?? "";
                // Zero or negative intervals are stored as 5 seconds.
                extraSettings.queueAdsIntervalSeconds = queueAdsIntervalSeconds > 0 ? queueAdsIntervalSeconds : 5;

                // Persist Queue Ads Width (Adaptive Media Layout)
                extraSettings.queueAdsWidth = GetValidatedAdsWidth();

                // Persist Queue Ads Stretch Mode (Flexible Media Scaling Modes)
                extraSettings.queueAdsStretchMode = SelectedAdsStretchMode != null ? SelectedAdsStretchMode.Mode : 1;

                // An empty screen name is stored both for the disable entry and for no selection,
                // and LoadSettings maps an empty name back to the disable entry.
                if (SelectedScreen != null && !SelectedScreen.IsDisableOption)
                {
                    extraSettings.queueDisplayScreenName = SelectedScreen.DeviceName;
                }
                else
                {
                    extraSettings.queueDisplayScreenName = "";
                }

                // Assigns the object back, which matters when it was newly created above because
                // ExtraSettingsObj was null.
                posSettings.ExtraSettingsObj = extraSettings;

                // The in-memory settings are updated before the database write, so they hold the
                // new values even if the write throws.
                Utility.Instance.SolveNorettings = posSettings;
                // If this throws, the event below is not published and the exception goes up to
                // OnSave or OnApply.
                await SQLiteHelper.Instance.Update(posSettings);

                // Published only after the write has finished without an exception.
                _ea
                    .GetEvent<QueueDisplaySettingsSentEvent>()
                    .Publish();
            }
        }

        /// <summary>
        /// Closes with OK only after the save has completed; any exception is logged and the dialog
        /// closes with Cancel, so callers can tell a failed save apart.
        /// </summary>
        private async void OnSave()
        {
            try
            {
                await SaveSettingsAsync();

                RequestClose?.Invoke(new Prism.Services.Dialogs.DialogResult(ButtonResult.OK));
            }
            catch (Exception e)
            {
                Log.Error(e, "QueueDisplaySettingsViewModel: Error saving settings");
                RequestClose?.Invoke(new Prism.Services.Dialogs.DialogResult(ButtonResult.Cancel));
            }
        }

        /// <summary>
        /// Saves without closing, so the user can keep editing; failures are only logged and the
        /// dialog stays open.
        /// </summary>
        private async void OnApply()
        {
            try
            {
                await SaveSettingsAsync();
            }
            catch (Exception e)
            {
                Log.Error(e, "QueueDisplaySettingsViewModel: Error applying settings");
            }
        }

        #region IDialogAware

        /// <summary>
        /// Reloads on every open, so values edited but not saved in an earlier session are
        /// discarded.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            LoadSettings();
        }
        /// <summary>
        /// Builds the screen list first so the fallbacks below that pick
        /// ScreenList.FirstOrDefault() can find the disable entry.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                // Build/refresh screen dropdown list from system monitors
                var list = new List<QueueScreenItem>();
                // Placed first so every FirstOrDefault fallback in this method selects the disable
                // entry.
                list.Add(new QueueScreenItem
                {
                    DeviceName = "Disable".Translate(),
                    IsDisableOption = true
                });

                var screens = Screen.AllScreens.ToList();
                foreach (var screen in screens)
                {
                    list.Add(new QueueScreenItem
                    {
                        DeviceName = screen.DeviceName,
                        Screen = screen,
                        IsDisableOption = false
                    });
                }

                // A new collection replaces the old one, raising a change notification for
                // ScreenList instead of changing items in place.
                ScreenList = new ObservableCollection<QueueScreenItem>(list);

                var posSettings = Utility.Instance.SolveNorettings;
                // Stored values are used only when both the settings and their ExtraSettingsObj
                // exist; otherwise the else branch applies defaults.
                if (posSettings != null && posSettings.ExtraSettingsObj != null)
                {
                    // Assigned before the dependent options because its setter can overwrite them
                    // when the value is false.
                    isEnableQueueSystem = posSettings.ExtraSettingsObj.isEnableQueueSystem;
                    isEnableQueueSound = posSettings.ExtraSettingsObj.isEnableQueueSound;
                    showQueueBarCodeInOrderReceipt = posSettings.ExtraSettingsObj.showQueueBarCodeInOrderReceipt;
                    showQueueBarCodeInOrderLabel = posSettings.ExtraSettingsObj.showQueueBarCodeInOrderLabel;
                    queueBarcodePrefix = string.IsNullOrWhiteSpace(posSettings.ExtraSettingsObj.queueBarcodePrefix)
                        ? "PQ"
                        : posSettings.ExtraSettingsObj.queueBarcodePrefix;
                    readyQueueTimeoutMinutes = posSettings.ExtraSettingsObj.readyQueueTimeoutMinutes;

                    // Any stored mode other than 2, including 0 from settings that never set it,
                    // shows as the other mode.
                    isPreparingFirstMode = posSettings.ExtraSettingsObj.queueStatusUpdateMode == 2;

                    // Load font size level (Level Based Display) - default to 2 (Medium) if invalid
                    int fontSizeLevel = posSettings.ExtraSettingsObj.queueDisplayFontSizeLevel;
                    // Only levels 1 to 3 are kept; a stored 0 or 5 becomes 2, the Medium entry.
                    if (fontSizeLevel < 1 || fontSizeLevel > 3)
                    {
                        fontSizeLevel = 2;
                    }
                    SelectedFontSizeLevel = FontSizeLevelOptions.FirstOrDefault(f => f.Level == fontSizeLevel);

                    // Load Scheduled Queue Reset settings (Time-Based Functionality)
                    isEnableScheduledQueueReset = posSettings.ExtraSettingsObj.isEnableScheduledQueueReset;
                    // A stored time that is blank or not in HH:mm form gives null here.
                    ScheduledQueueResetTime = ParseTimeString(posSettings.ExtraSettingsObj.scheduledQueueResetTime);

                    // Load Queue Ads Display settings (External Media Playback)
                    isEnableQueueAds = posSettings.ExtraSettingsObj.isEnableQueueAds;
                    queueAdsFolderPath = posSettings.ExtraSettingsObj.queueAdsFolderPath ?? "";
                    // A stored interval of zero or below is shown as 5 seconds.
                    queueAdsIntervalSeconds = posSettings.ExtraSettingsObj.queueAdsIntervalSeconds > 0 
                        ? posSettings.ExtraSettingsObj.queueAdsIntervalSeconds 
                        : 5;

                    // Load Queue Ads Width (Adaptive Media Layout) - default to 450 if 0 or negative
                    int loadedAdsWidth = posSettings.ExtraSettingsObj.queueAdsWidth > 0 
                        ? posSettings.ExtraSettingsObj.queueAdsWidth 
                        : DEFAULT_ADS_WIDTH;
                    // Only a non-positive stored width is replaced here; values above 2500 or
                    // below 50 are shown as stored and clamped on the next save.
                    queueAdsWidthText = loadedAdsWidth.ToString();

                    // Load Queue Ads Stretch Mode (Flexible Media Scaling Modes) - default to 1 (Uniform) if invalid
                    int stretchMode = posSettings.ExtraSettingsObj.queueAdsStretchMode;
                    // Only modes 0 to 3 are kept; a stored -1 or 4 becomes 1, the Uniform entry.
                    if (stretchMode < 0 || stretchMode > 3)
                    {
                        stretchMode = 1;
                    }
                    SelectedAdsStretchMode = AdsStretchModeOptions.FirstOrDefault(s => s.Mode == stretchMode);

                    // Map saved screen name to dropdown, or use Disable entry when value is missing/stale
                    string screenName = posSettings.ExtraSettingsObj.queueDisplayScreenName;
                    // An empty name stands for the disable entry, matching what SaveSettingsAsync
                    // writes when no screen is chosen.
                    if (string.IsNullOrWhiteSpace(screenName))
                    {
                        SelectedScreen = ScreenList.FirstOrDefault();
                    }
                    else
                    {
                        // The disable entry is skipped so its translated label can never match a
                        // stored name; string.Equals here is an ordinal, case-sensitive
                        // comparison.
                        SelectedScreen = ScreenList
                            .Where(item => !item.IsDisableOption && item.DeviceName.Equals(screenName))
                            .FirstOrDefault();

                        // A stored name that matches no connected monitor, for example after a
                        // display is unplugged, falls back to the disable entry.
                        if (SelectedScreen == null)
                        {
                            SelectedScreen = ScreenList.FirstOrDefault();
                        }
                    }
                }
                else
                {
                    // If settings are not defined yet, keep queueDisplayScreenName empty
                    // so multiple devices do not share the same screen assignment until
                    // the UI explicitly writes a selected screen.
                    queueBarcodePrefix = "PQ";
                    // This branch does not set isEnableQueueSystem, isEnableQueueSound or the
                    // barcode options, so they keep whatever values the fields already hold.
                    readyQueueTimeoutMinutes = 0;
                    isPreparingFirstMode = false;
                    SelectedFontSizeLevel = FontSizeLevelOptions.FirstOrDefault(f => f.Level == 2);
                    isEnableScheduledQueueReset = false;
                    // Gives midnight on the current date, matching the "00:00" that
                    // FormatTimeString writes for a null time.
                    ScheduledQueueResetTime = ParseTimeString("00:00");

                    // Queue Ads Display default settings (External Media Playback)
                    isEnableQueueAds = false;
                    queueAdsFolderPath = "";
                    queueAdsIntervalSeconds = 5;

                    // Queue Ads Width default settings (Adaptive Media Layout)
                    queueAdsWidthText = DEFAULT_ADS_WIDTH.ToString();

                    // Queue Ads Stretch Mode default settings (Flexible Media Scaling Modes)
                    SelectedAdsStretchMode = AdsStretchModeOptions.FirstOrDefault(s => s.Mode == 1);

                    // With no stored settings the disable entry is selected, so saving writes an
                    // empty screen name.
                    SelectedScreen = ScreenList.FirstOrDefault();
                }
            }
            catch (Exception)
            {
                // Setting this to false also runs the setter's cascade; the same values are then
                // assigned again explicitly below.
                isEnableQueueSystem = false;
                isEnableQueueSound = true;
                showQueueBarCodeInOrderReceipt = false;
                showQueueBarCodeInOrderLabel = false;
                queueBarcodePrefix = "PQ";
                readyQueueTimeoutMinutes = 0;
                isPreparingFirstMode = false;
                SelectedFontSizeLevel = FontSizeLevelOptions.FirstOrDefault(f => f.Level == 2);
                isEnableScheduledQueueReset = false;
                ScheduledQueueResetTime = ParseTimeString("00:00");

                // Queue Ads Display exception default settings (External Media Playback)
                isEnableQueueAds = false;
                queueAdsFolderPath = "";
                queueAdsIntervalSeconds = 5;

                // Queue Ads Width exception default settings (Adaptive Media Layout)
                queueAdsWidthText = DEFAULT_ADS_WIDTH.ToString();

                // Queue Ads Stretch Mode exception default settings (Flexible Media Scaling Modes)
                SelectedAdsStretchMode = AdsStretchModeOptions.FirstOrDefault(s => s.Mode == 1);

                // If the exception came from building the screen list, ScreenList still holds its
                // earlier collection, possibly the empty one made in the constructor, and this
                // gives null.
                SelectedScreen = ScreenList.FirstOrDefault();
            }
        }

        /// <summary>
        /// Closing is never blocked, so the window can be closed without saving.
        /// </summary>
        public bool CanCloseDialog() { return true; }

        /// <summary>
        /// Nothing to release; the working values stay in this instance until the next LoadSettings
        /// replaces them.
        /// </summary>
        public void OnDialogClosed() { }

        #endregion
    }
}
