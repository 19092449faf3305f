/*
 * Backs a Prism dialog that edits the customer display settings object taken from
 * Utility.Instance. When the dialog opens, LoadDataAsync copies the stored values into bindable
 * properties, lists serial ports and screens, and matches the saved scale values against the lists
 * the constructor built. The toggle and type commands only flip or set those properties. OnSave
 * writes them back, requires a serial port for the dot-matrix and seven-segment types, persists
 * through SQLiteHelper, publishes CustomerDisplaySettingsSentEvent and closes with OK. Changing
 * any of the three scale selections after loading runs Preview, which saves and publishes part of
 * the settings without closing.
 */
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Properties;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Reflection;
using System.Windows.Forms;
using Serilog.Exceptions;
using System.IO;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements IDialogAware, so the dialog service calls OnDialogOpened after construction and
    /// closes the dialog when RequestClose is raised with a result.
    /// </summary>
    public class CustomerDisplaySettingsViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name passed to the alert and package-limit dialogs so they appear inside this
        /// dialog's host.
        /// </summary>
        private const string CUSTOMER_DISPLAY_SETTINGS_DIALOG_HOST = "CustomerDisplaySettingsDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        public CustomerDisplaySettingsViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
            ScreenList = new ObservableCollection<Screen>();

            // Separate error logger, distinct from the static Log used in OnDialogOpened; it
            // writes JSON to error.txt under the local application data folder, rolling daily, and
            // is used only by the catch in LoadDataAsync.
            string logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\OBLAREX\Logs";
            _logError = new LoggerConfiguration()
                  .Enrich.WithExceptionDetails(new Serilog.Exceptions.Core.DestructuringOptionsBuilder().WithDefaultDestructurers())
                  .WriteTo.File(new Serilog.Formatting.Json.JsonFormatter("\n\n", true), Path.Combine(logPath, "error.txt"), Serilog.Events.LogEventLevel.Verbose, 1073741824L, null, false, true, null, Serilog.RollingInterval.Day, false, 7, null, null, null)
                  .CreateLogger();

            // The scale lists must exist before LoadDataAsync looks up the saved scale values in
            // them; construction always happens before OnDialogOpened.
            InitialFontSizeScaleData();
        }
        public event Action<IDialogResult> RequestClose;
        /// <summary>
        /// The dialog can always be closed; nothing blocks closing while loading or saving.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        bool _isLoading;
        public bool isLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        bool _isEnableCustomerDisplay;
        public bool isEnableCustomerDisplay { get => _isEnableCustomerDisplay; set => SetProperty(ref _isEnableCustomerDisplay, value); }

        bool _isAutoOpenCustomerDisplay;
        public bool isAutoOpenCustomerDisplay { get => _isAutoOpenCustomerDisplay; set => SetProperty(ref _isAutoOpenCustomerDisplay, value); }

        bool _isShowDecimal;
        public bool isShowDecimal { get => _isShowDecimal; set => SetProperty(ref _isShowDecimal, value); }
        string _customerDisplayType;
        public string CustomerDisplayType { get => _customerDisplayType; set => SetProperty(ref _customerDisplayType, value); }

        List<string> _portCOMList;
        public List<string> PortCOMList { get => _portCOMList; set => SetProperty(ref _portCOMList, value); }

        /// <summary>
        /// An index into PortCOMList, not a port name; Preview and OnSave turn it into a name only
        /// after a bounds check.
        /// </summary>
        int _selectedPortCOM;
        public int SelectedPortCOM { get => _selectedPortCOM; set => SetProperty(ref _selectedPortCOM, value); }

        private string _title = "ตั้งค่าหน้าจอลูกค้า";
        public string Title { get => _title; set => SetProperty(ref _title, value); }

        ObservableCollection<Screen> _screenList;
        public ObservableCollection<Screen> ScreenList { get => _screenList; set => SetProperty(ref _screenList, value); }

        Screen _selectedScreen;
        public Screen SelectedScreen { get => _selectedScreen; set => SetProperty(ref _selectedScreen, value); }

        ObservableCollection<FontScale> _fontScaleList;
        public ObservableCollection<FontScale> FontScaleList { get => _fontScaleList; set => SetProperty(ref _fontScaleList, value); }

        /// <summary>
        /// Stays false while LoadDataAsync assigns the three scale selections, so loading them does
        /// not trigger Preview; it is set at the end of a successful load and never reset.
        /// </summary>
        private bool isInitialed = false;
        FontScale _selectedFontScale;
        public FontScale SelectedFontScale
        {
            get => _selectedFontScale; set
            {
                SetProperty(ref _selectedFontScale, value);
                if (isInitialed)
                {
                    Preview();
                }
            }
        }

        ObservableCollection<FontScale> _adsImageScaleList;
        /// <summary>
        /// One list feeds both the regular and the full-size image scale selections.
        /// </summary>
        public ObservableCollection<FontScale> AdsImageScaleList { get => _adsImageScaleList; set => SetProperty(ref _adsImageScaleList, value); }


        FontScale _selectedAdsImageSizeScale;
        public FontScale SelectedAdsImageSizeScale
        {
            get => _selectedAdsImageSizeScale; set
            {
                SetProperty(ref _selectedAdsImageSizeScale, value);
                if (isInitialed)
                {
                    Preview();
                }
            }
        }
        FontScale _selectedAdsFullImageSizeScale;
        public FontScale SelectedAdsFullImageSizeScale
        {
            get => _selectedAdsFullImageSizeScale; set
            {
                SetProperty(ref _selectedAdsFullImageSizeScale, value);
                if (isInitialed)
                {
                    Preview();
                }
            }
        }

        List<string> _filePaths;
        public List<string> FilePaths { get => _filePaths; set => SetProperty(ref _filePaths, value); }

        string _videoFile;
        public string VideoFile { get => _videoFile; set => SetProperty(ref _videoFile, value); }

        bool _isPathVideoLocal;
        public bool isPathVideoLocal
        {
            get => _isPathVideoLocal;
            set => SetProperty(ref _isPathVideoLocal, value);
        }

        string _folderName;
        public string FolderName { get => _folderName; set => SetProperty(ref _folderName, value); }

        /// <summary>
        /// Settings object read by LoadDataAsync and changed in place by Preview and OnSave before
        /// it is stored back on Utility.Instance.
        /// </summary>
        SolveNorettings _SolveNorettings;
        public SolveNorettings SolveNorettings { get => _SolveNorettings; set => SetProperty(ref _SolveNorettings, value); }

        UserPackageBalancesData _packageBalance;
        public UserPackageBalancesData PackageBalance { get => _packageBalance; set => SetProperty(ref _packageBalance, value); }

        DelegateCommand _toggleEnableCustomerDisplayCommand;
        public DelegateCommand ToggleEnableCustomerDisplayCommand => _toggleEnableCustomerDisplayCommand ?? (_toggleEnableCustomerDisplayCommand = new DelegateCommand(OnToggleEnableCustomerDisplay));

        DelegateCommand _toggleAutoOpenCustomerDisplayCommand;
        public DelegateCommand ToggleAutoOpenCustomerDisplayCommand => _toggleAutoOpenCustomerDisplayCommand ?? (_toggleAutoOpenCustomerDisplayCommand = new DelegateCommand(OnToggleAutoOpenCustomerDisplay));

        DelegateCommand _toggleShowDecimalCommand;
        public DelegateCommand ToggleShowDecimalCommand => _toggleShowDecimalCommand ?? (_toggleShowDecimalCommand = new DelegateCommand(OnToggleShowDecimal));

        DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        DelegateCommand _saveCommand;
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave));

        DelegateCommand<string> _selectedTypeCustomerDisplayCommand;
        public DelegateCommand<string> SelectedTypeCustomerDisplayCommand => _selectedTypeCustomerDisplayCommand ?? (_selectedTypeCustomerDisplayCommand = new DelegateCommand<string>(OnSelectedTypeCustomerDisplay));

        DelegateCommand _browseFolderCommand;
        public DelegateCommand BrowseFolderCommand => _browseFolderCommand ?? (_browseFolderCommand = new DelegateCommand(OnBrowseFolder));

        Serilog.Core.Logger _logError;
        /// <summary>
        /// A null PackageBalance passes the check and opens the folder picker. A package without
        /// customer_display_banner gets the upgrade dialog instead, which opens the package page
        /// only if the user confirms. Cancelling the picker leaves FolderName and isPathVideoLocal
        /// unchanged.
        /// </summary>
        private async void OnBrowseFolder()
        {
            if (PackageBalance != null && !PackageBalance.package_info.customer_display_banner)
            {
                await Helper.Utility.Instance.ShowLimitPackageDialogAsync("กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ โฆษณาในหน้าจอลูกค้า", "อัพเกรดแพคเกจ", CUSTOMER_DISPLAY_SETTINGS_DIALOG_HOST, (result) =>
                {
                    if (result)
                    {
                        Utility.OpenUrl("https://go.shop.example/core/package");
                    }
                });
                // Forced off so a local-video flag loaded from earlier settings is not saved again
                // when the package lacks the feature.
                isPathVideoLocal = false;
                return;
            }
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                FolderName = dlg.SelectedPath;
                isPathVideoLocal = true;
            }
        }

        private void InitialFontSizeScaleData()
        {
            var fontScaleList = Utility.Instance.GetFontScaleList();
            var imageScaleList = Utility.Instance.GetImageScaleList();
            FontScaleList = new ObservableCollection<FontScale>(fontScaleList);
            AdsImageScaleList = new ObservableCollection<FontScale>(imageScaleList);
        }
        /// <summary>
        /// The three toggles only change view-model state; nothing is written until Save or a
        /// Preview.
        /// </summary>
        private void OnToggleEnableCustomerDisplay()
        {
            isEnableCustomerDisplay = !isEnableCustomerDisplay;
        }

        private void OnToggleAutoOpenCustomerDisplay()
        {
            isAutoOpenCustomerDisplay = !isAutoOpenCustomerDisplay;
        }
        private void OnToggleShowDecimal()
        {
            isShowDecimal = !isShowDecimal;
        }

        /// <summary>
        /// Receives the display type as a string from the view; Preview and OnSave compare it with
        /// the enum's numeric text.
        /// </summary>
        private void OnSelectedTypeCustomerDisplay(string type)
        {
            CustomerDisplayType = type;
        }
        /// <summary>
        /// Applies enable, auto-open, type, the three scales and the port, but not isShowDecimal,
        /// the video folder or the screen. It then saves to the database and publishes the event so
        /// the display updates while the dialog stays open. Any exception, such as a null scale
        /// selection, is shown as an alert.
        /// </summary>
        private async void Preview()

        {
            try
            {
                // The text lines are read before anything else so they can be passed to the
                // dot-matrix helper below.
                var lineOne = SolveNorettings.TextLineFirstCustomerDisplay;
                var lineTwo = SolveNorettings.TextLineSecondCustomerDisplay;
                SolveNorettings.isEnableCustomerDisplay = isEnableCustomerDisplay;
                SolveNorettings.isAutoOpenCustomerDisplay = isAutoOpenCustomerDisplay;
                SolveNorettings.CustomerDisplayType = CustomerDisplayType;
                SolveNorettings.FontSizeScaleCustomerDisplay = SelectedFontScale.value;
                SolveNorettings.ImageSizeScaleCustomerDisplay = SelectedAdsImageSizeScale.value;
                SolveNorettings.FullImageSizeScaleCustomerDisplay = SelectedAdsFullImageSizeScale.value;

                // ToString("D") gives the enum member's integer value as text, so
                // CustomerDisplayType is expected to hold that number string, not the member name.
                bool isDotMatrix = CustomerDisplayType.Equals(CustomerDisplay.DotMatrix.ToString("D"));
                bool isSevenSegment = CustomerDisplayType.Equals(CustomerDisplay.SevenSegment.ToString("D"));
                if (isDotMatrix || isSevenSegment)
                {
                    // With ports COM1 and COM3 and SelectedPortCOM 2, the count 2 is not greater
                    // than 2, so the stored port stays as it was.
                    if (PortCOMList.Count > 0 && PortCOMList.Count > SelectedPortCOM)
                    {
                        SolveNorettings.PortCOMCustomerDisplay = PortCOMList[SelectedPortCOM];
                    }
                }

                // Assigned before the database write so code reading Utility.Instance sees the new
                // values even while the update is still awaited.
                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.Update(SolveNorettings);

                if (isDotMatrix)
                {
                    CustomerDisplayHelper.SetDefaultCustomerDisplay(lineOne, lineTwo, PortCOMList[SelectedPortCOM], CustomerDisplay.DotMatrix);
                }

                _ea.GetEvent<CustomerDisplaySettingsSentEvent>().Publish();
            }
            catch (Exception ex)
            {
                await ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
                return;
            }
        }
        /// <summary>
        /// Copies every edited property into the settings object, resolves the port, stores the
        /// chosen screen, persists, notifies and closes. Any exception shows an alert and keeps the
        /// dialog open.
        /// </summary>
        private async void OnSave()
        {
            try
            {
                var firstLine = SolveNorettings.TextLineFirstCustomerDisplay;
                var secondLine = SolveNorettings.TextLineSecondCustomerDisplay;
                SolveNorettings.isEnableCustomerDisplay = isEnableCustomerDisplay;
                SolveNorettings.isAutoOpenCustomerDisplay = isAutoOpenCustomerDisplay;
                SolveNorettings.isPathVideoLocal = isPathVideoLocal;
                SolveNorettings.VideoFolderName = FolderName;
                SolveNorettings.isShowDecimal = isShowDecimal;
                SolveNorettings.CustomerDisplayType = CustomerDisplayType;
                SolveNorettings.FontSizeScaleCustomerDisplay = SelectedFontScale.value;
                SolveNorettings.ImageSizeScaleCustomerDisplay = SelectedAdsImageSizeScale.value;
                SolveNorettings.FullImageSizeScaleCustomerDisplay = SelectedAdsFullImageSizeScale.value;
                bool isDotMatrix = CustomerDisplayType.Equals(CustomerDisplay.DotMatrix.ToString("D"));
                bool isSevenSegment = CustomerDisplayType.Equals(CustomerDisplay.SevenSegment.ToString("D"));
                // A port is required only when the display is enabled and the type is serial. In
                // every other case, including a disabled dot-matrix display, the stored port is
                // cleared to an empty string.
                if (isEnableCustomerDisplay && (isDotMatrix || isSevenSegment))
                {
                    if (PortCOMList.Count > 0 && PortCOMList.Count > SelectedPortCOM)
                    {
                        SolveNorettings.PortCOMCustomerDisplay = PortCOMList[SelectedPortCOM];
                        if (isDotMatrix)
                        {
                            CustomerDisplayHelper.SetDefaultCustomerDisplay(firstLine, secondLine, PortCOMList[SelectedPortCOM], CustomerDisplay.DotMatrix);
                        }
                    }
                    else
                    {
                        // Returns before anything is persisted, but the fields already copied
                        // above stay changed on the in-memory settings object.
                        await ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), "กรุณาระบุ COM Port");
                        return;
                    }
                }
                else
                {
                    SolveNorettings.PortCOMCustomerDisplay = "";
                }

                // The screen is kept both in the settings object and in the application's user
                // settings, which Save writes to disk at once; with no screen selected, both keep
                // their previous value.
                if (SelectedScreen != null)
                {
                    SolveNorettings.CustomerDisplayName = SelectedScreen.DeviceName;
                    Settings.Default.CustomerDisplayName = SelectedScreen.DeviceName;
                    Settings.Default.Save();
                }

                Utility.Instance.SolveNorettings = SolveNorettings;

                //Update To DB
                await SQLiteHelper.Instance.Update(SolveNorettings);

                _ea.GetEvent<CustomerDisplaySettingsSentEvent>().Publish();

                // Raised only after the database update finishes without an exception.
                RequestClose?.Invoke(new Prism.Services.Dialogs.DialogResult(ButtonResult.OK));
            }
            catch (Exception ex)
            {
                await ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
                return;
            }
        }
        /// <summary>
        /// Closes without writing anything, but changes that Preview already saved stay saved.
        /// </summary>
        private void OnCancel()
        {
            RequestClose?.Invoke(new Prism.Services.Dialogs.DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Swallows any failure of the alert itself, so an error raised while reporting an error
        /// cannot escape the async void callers.
        /// </summary>
        private async Task ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", CUSTOMER_DISPLAY_SETTINGS_DIALOG_HOST);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Loading flag exposed for binding; LoadDataAsync clears it on both success and failure.
        /// </summary>
        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// Runs synchronously despite its name. On any exception it logs to the error file and
        /// hides loading; isInitialed then stays false, so scale changes never trigger Preview.
        /// </summary>
        private void LoadDataAsync()
        {
            try
            {
                ShowLoading();
                Title = "DialogTitleCustomerScreen".Translate() + $" v{Utility.Instance.Version}";
                SolveNorettings = Utility.Instance.SolveNorettings;
                isPathVideoLocal = SolveNorettings.isPathVideoLocal;
                FolderName = SolveNorettings.VideoFolderName;
                isEnableCustomerDisplay = SolveNorettings.isEnableCustomerDisplay;
                isAutoOpenCustomerDisplay = SolveNorettings.isAutoOpenCustomerDisplay;
                isShowDecimal = SolveNorettings.isShowDecimal;
                CustomerDisplayType = SolveNorettings.CustomerDisplayType;
                // Port names come from the machine at open time, so a saved port that is no longer
                // present is not in the list.
                PortCOMList = SerialPort.GetPortNames().ToList();
                int index = PortCOMList.FindIndex(p => p.Equals(SolveNorettings.PortCOMCustomerDisplay));
                // Falls back to index 0 when the saved port is missing, even if the list is empty;
                // the later bounds checks handle that case.
                if (PortCOMList.Count > 0 && index > -1)
                {
                    SelectedPortCOM = index;
                }
                else
                {
                    SelectedPortCOM = 0;
                }
                var screenList = Screen.AllScreens.ToList();
                ScreenList = new ObservableCollection<Screen>(screenList);
                // With no saved screen name, the first non-primary screen is chosen; on a
                // single-monitor machine this yields null, and OnSave then leaves the stored
                // screen unchanged.
                if(string.IsNullOrWhiteSpace(SolveNorettings.CustomerDisplayName))
                {
                    SelectedScreen = ScreenList.Where(screen => screen.Primary == false).FirstOrDefault();
                } 
                else
                {
                    SelectedScreen = ScreenList.Where(screen => screen.DeviceName.Equals(SolveNorettings.CustomerDisplayName)).FirstOrDefault();
                }
                // FirstOrDefault yields null when the stored value is not in the list, which makes
                // Preview or OnSave fail on .value and show an alert.
                SelectedFontScale = FontScaleList.Where(item => item.value == SolveNorettings.FontSizeScaleCustomerDisplay).FirstOrDefault();
                SelectedAdsImageSizeScale = AdsImageScaleList.Where(item => item.value == SolveNorettings.ImageSizeScaleCustomerDisplay).FirstOrDefault();
                SelectedAdsFullImageSizeScale = AdsImageScaleList.Where(item => item.value == SolveNorettings.FullImageSizeScaleCustomerDisplay).FirstOrDefault();
                // Set only after all three scale selections are assigned, so their setters ran
                // with Preview disabled.
                isInitialed = true;
                PackageBalance = Utility.Instance.PackageBalance;

                HideLoading();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                HideLoading();
            }
        }
        /// <summary>
        /// Logs the method and type name through the static logger, then loads the data.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}" + "\n");
            try
            {
                LoadDataAsync();
            }
            catch (Exception ex)
            {
                await Task.Delay(300);
                await ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

    }
}
