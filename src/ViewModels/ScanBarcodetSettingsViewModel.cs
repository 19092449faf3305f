/*
 * Edits the barcode scanner settings as a Prism dialog. On open it copies values from
 * Utility.Instance.SolveNorettings into bindable properties. The type and digit setters rebuild a
 * preview pattern, FormatBarcode, after every change; that rebuild reads BarcodeTypeLength from
 * SolveNorettings, so the settings object must be assigned before any of those setters run. Save
 * checks the digit counts and writes every field in one SQLite update. Only when at least one row
 * was written does it copy the values onto the shared object, publish ScanBarcodeSettingsSentEvent
 * and close with OK. A MessageSentEvent subscription made in the constructor reloads the scanner
 * source, and OnDialogClosed removes it.
 */
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.Printing;
using System.Threading.Tasks;
using SysWindow = System.Windows.Window;
using SysToolTip = System.Windows.Controls.ToolTip;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Dialog that edits the scanner part of SolveNorettings. Save writes to SQLite first, and
    /// only then updates the shared Utility.Instance.SolveNorettings and publishes
    /// ScanBarcodeSettingsSentEvent.
    /// </summary>
    public class ScanBarcodetSettingsViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name passed with every alert, so alerts appear inside this dialog's host.
        /// </summary>
        private const string SCAN_BARCODE_SETTINGS_DIALOG_HOST = "ScanBarcodeSettingsDialogHost";

        /// <summary>
        /// Counts the single leading "2" that SetFormatBarcode always emits; it is subtracted from
        /// BarcodeTypeLength both in the preview and in the save check.
        /// </summary>
        private const int prefixDigit = 1;

        /// <summary>
        /// Counts the trailing "S" position of the pattern; like prefixDigit it is excluded from
        /// the code and price positions.
        /// </summary>
        private const int checkSumDigit = 1;

        private readonly IEventAggregator _ea;
        private List<string> _barcodeTypeList;
        private int _selectedScannerBarcodeType;
        private string _formatBarcode;
        private int _formatBarcodeCount;
        private int _productCodeDigit;
        private int _priceDigit;
        private int _decimalPriceDigit;
        private string _scannerSource;
        private bool _isSupportScanBarcode;
        private bool _isEnableScanSuccessSound;
        private bool _isEnableScanFailureSound;
        private int _speedScannerTurning;

        /// <summary>
        /// Holds the object taken from Utility.Instance.SolveNorettings; OnSave and
        /// OnRefreshScannerSource set its fields and then assign it back to the shared instance.
        /// </summary>
        private SolveNorettings _solveNorettings;


        private string _title = "ตั้งค่าสแกนบาร์โค้ด";
        public event Action<IDialogResult> RequestClose;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public List<string> BarcodeTypeList
        {
            get => _barcodeTypeList;
            set => SetProperty(ref _barcodeTypeList, value);
        }

        /// <summary>
        /// Values index BarcodeTypeList (0 item ID, 1 ID with price, 2 ID with weight). The setter
        /// forces DecimalPriceDigit (1 gives 2, 2 gives 3, anything else gives 0), whose own setter
        /// rebuilds the preview, and then rebuilds it once more.
        /// </summary>
        public int SelectedScanBarcodeType
        {
            get { return _selectedScannerBarcodeType; }
            set
            {
                SetProperty(ref _selectedScannerBarcodeType, value);
                if (value == 1)
                {
                    DecimalPriceDigit = 2;
                }
                else if (value == 2)
                {
                    DecimalPriceDigit = 3;
                }
                else
                {
                    DecimalPriceDigit = 0;
                }
                SetFormatBarcode();
            }
        }

        public string FormatBarcode
        {
            get { return _formatBarcode; }
            set { SetProperty(ref _formatBarcode, value); }
        }

        /// <summary>
        /// Length of the pattern without spaces and underscores: the leading "2", the code and
        /// price letters and the "S".
        /// </summary>
        public int FormatBarcodeCount
        {
            get { return _formatBarcodeCount; }
            set { SetProperty(ref _formatBarcodeCount, value); }
        }

        /// <summary>
        /// Each assignment rebuilds FormatBarcode, so SolveNorettings must already be non-null.
        /// </summary>
        public int ProductCodeDigit
        {
            get { return _productCodeDigit; }
            set
            {
                SetProperty(ref _productCodeDigit, value);
                SetFormatBarcode();
            }
        }

        public int PriceDigit
        {
            get { return _priceDigit; }
            set
            {
                SetProperty(ref _priceDigit, value);
                SetFormatBarcode();
            }
        }

        public int DecimalPriceDigit
        {
            get { return _decimalPriceDigit; }
            set
            {
                SetProperty(ref _decimalPriceDigit, value);
                SetFormatBarcode();
            }
        }

        public string ScannerSource
        {
            get { return _scannerSource; }
            set { SetProperty(ref _scannerSource, value); }
        }

        public bool isSupportScanBarcode
        {
            get { return _isSupportScanBarcode; }
            set { SetProperty(ref _isSupportScanBarcode, value); }
        }

        public bool isEnableScanSuccessSound
        {
            get { return _isEnableScanSuccessSound; }
            set { SetProperty(ref _isEnableScanSuccessSound, value); }
        }

        public bool isEnableScanFailureSound
        {
            get { return _isEnableScanFailureSound; }
            set { SetProperty(ref _isEnableScanFailureSound, value); }
        }

        public int SpeedScannerTurning
        {
            get { return _speedScannerTurning; }
            set { SetProperty(ref _speedScannerTurning, value); }
        }


        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private DelegateCommand _toggleEnableScanSuccessSoundCommand;

        /// <summary>
        /// Created on first access and cached in the field above.
        /// </summary>
        public DelegateCommand ToggleEnableScanSuccessSoundCommand =>
            _toggleEnableScanSuccessSoundCommand ?? (_toggleEnableScanSuccessSoundCommand = new DelegateCommand(ExecuteToggleEnableScanSuccessSoundCommand));

        void ExecuteToggleEnableScanSuccessSoundCommand()
        {
            isEnableScanSuccessSound = !isEnableScanSuccessSound;
        }

        private DelegateCommand _toggleEnableScanFailureSoundCommand;

        public DelegateCommand ToggleEnableScanFailureSoundCommand =>
            _toggleEnableScanFailureSoundCommand ?? (_toggleEnableScanFailureSoundCommand = new DelegateCommand(ExecuteToggleEnableScanFailureSoundCommand));

        void ExecuteToggleEnableScanFailureSoundCommand()
        {
            isEnableScanFailureSound = !isEnableScanFailureSound;
        }

        public DelegateCommand RefreshScannerSourceCommand { get; private set; }

        public DelegateCommand SaveCommand { get; private set; }

        public DelegateCommand CancelCommand { get; private set; }

        public DelegateCommand ResetCommand { get; private set; }

        public SubscriptionToken MessageSubscribe { get; set; }

        public ScanBarcodetSettingsViewModel(IEventAggregator ea)
        {
            _ea = ea;
            RefreshScannerSourceCommand = new DelegateCommand(OnRefreshScannerSource);
            SaveCommand = new DelegateCommand(OnSave);
            ResetCommand = new DelegateCommand(OnReset);
            CancelCommand = new DelegateCommand(OnCancel);

            BarcodeTypeList = new List<string>
            {
                "OptionItemID".Translate() ?? "",      //0
                "OptionItemIDPrice".Translate() ?? "",      //1
                "OptionItemIDWeight".Translate() ?? ""      //2

            };

            // Only messages whose text contains "UpdateSourceScanBarcode" reach the handler, which
            // runs on the publisher's thread. The false argument keeps just a weak reference to
            // the subscriber, and the token is stored so OnDialogClosed can unsubscribe.
            MessageSubscribe = _ea.GetEvent<MessageSentEvent>().Subscribe(
                (x) => UpdateSourceScanBarcode(x), ThreadOption.PublisherThread, false,
                (filter) => filter.Contains("UpdateSourceScanBarcode"));

        }

        private void UpdateSourceScanBarcode(string message)
        {
            try
            {
                // Re-reads the shared settings so the shown ScannerSource follows changes made
                // elsewhere; the other edited fields keep their dialog values.
                SolveNorettings = Utility.Instance.SolveNorettings;
                ScannerSource = SolveNorettings.ScannerSource;
                // Raised explicitly because SetProperty raises nothing when the same reference is
                // assigned again.
                RaisePropertyChanged("SolveNorettings");

            }
            catch (Exception e)
            {
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), e.Message);

            }
        }

        private void SetFormatBarcode()
        {
            // Needs SolveNorettings to be set, and every type and digit setter calls this method,
            // so the settings must be loaded before those setters run.
            int maxBarcode = SolveNorettings.BarcodeTypeLength;
            // Positions left over after the prefix, code, price and checksum. With
            // BarcodeTypeLength 13, 4 code and 5 price digits: 13 - 9 - 1 - 1 = 2. A zero or
            // negative result adds no positions.
            int BarcodeCount = maxBarcode - (ProductCodeDigit + PriceDigit) - prefixDigit - checkSumDigit;
            FormatBarcode = "";
            FormatBarcode += "2";
            for (int i = 0; i < ProductCodeDigit; i++)
            {
                FormatBarcode += "C";
            }
            // Price positions become "P" for type 1 and "W" for type 2. For type 0 they emit
            // nothing, though they were still subtracted above. For type 1 with 4 code and 5 price
            // digits and length 13, the pattern is "2CCCCPPPPP _ _ S".
            for (int i = 0; i < PriceDigit; i++)
            {
                if (SelectedScanBarcodeType == 1)
                {
                    FormatBarcode += "P";
                }
                else if (SelectedScanBarcodeType == 2)
                {
                    FormatBarcode += "W";
                }
            }
            // Leftover positions are drawn as " _", and the last one as " _ " so that a space
            // separates it from the "S".
            for (int i = 0; i < BarcodeCount; i++)
            {
                if (i == BarcodeCount - 1)
                {
                    FormatBarcode += " _ ";
                }
                else
                {
                    FormatBarcode += " _";
                }
            }
            FormatBarcode += "S";
            // For "2CCCCPPPPP _ _ S" this gives 11.
            FormatBarcodeCount = FormatBarcode.Replace(" ", "").Replace("_", "").Length;

        }

        private async void OnRefreshScannerSource()
        {
            try
            {
                // Clears the source and persists just this one field, then mirrors it into the
                // shared settings and notifies listeners. As async void, callers do not wait for
                // the write.
                ScannerSource = "";
                await SQLiteHelper.Instance.UpdateField("ScannerSource", ScannerSource);
                SolveNorettings.ScannerSource = ScannerSource;
                Utility.Instance.SolveNorettings = SolveNorettings;
                _ea.GetEvent<ScanBarcodeSettingsSentEvent>().Publish();
            }
            catch (Exception e)
            {
                Log.Error(e, "[ScanBarcodeSettings] Clearing ScannerSource failed");
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), e.Message);
            }
        }

        private async void OnSave()
        {
            try
            {
                // Only types 1 and 2 must fill the barcode exactly: ProductCodeDigit + PriceDigit
                // has to equal BarcodeTypeLength minus prefix and checksum, e.g. 4 + 7 = 11 for
                // length 13. Type 0 skips the check.
                bool specificBarcodePosition = SelectedScanBarcodeType == 1 || SelectedScanBarcodeType == 2;
                int maxBarcode = SolveNorettings.BarcodeTypeLength;
                if (specificBarcodePosition && ProductCodeDigit + PriceDigit != maxBarcode - prefixDigit - checkSumDigit)
                {
                    ShowAlertDialog("ระบุตำแหน่งบาร์โค้ด " + maxBarcode.ToString() + " ตำแหน่ง", "");
                    return;
                }

                // The saved decimal count is derived from the type again, not taken from
                // DecimalPriceDigit, so the stored value follows the 2/3/0 rule.
                int decimalPriceDigit;
                if (SelectedScanBarcodeType == 1)
                {
                    decimalPriceDigit = 2;
                }
                else if (SelectedScanBarcodeType == 2)
                {
                    decimalPriceDigit = 3;
                }
                else
                {
                    decimalPriceDigit = 0;
                }

                // UpdateFields returns the number of rows it actually wrote.
                // 0 rows means the settings were NOT saved.
                int rowsAffected = await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>
                {
                    { "ScanBarcodeType", SelectedScanBarcodeType },
                    { "ProductCodeDigit", ProductCodeDigit },
                    { "PriceDigit", PriceDigit },
                    { "DecimalPriceDigit", decimalPriceDigit },
                    { "ScannerSource", ScannerSource },
                    { "isSupportScanBarcode", isSupportScanBarcode },
                    { "isEnableScanSuccessSound", isEnableScanSuccessSound },
                    { "isEnableScanFailureSound", isEnableScanFailureSound },
                    { "SpeedScannerTurning", SpeedScannerTurning }
                });

                // When this triggers, the shared settings stay unchanged and the dialog stays
                // open.
                if (rowsAffected < 1)
                {
                    Log.Error("[ScanBarcodeSettings] Save wrote {Rows} rows — settings NOT persisted", rowsAffected);
                    ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), "ไม่สามารถบันทึกการตั้งค่าได้");
                    return;
                }

                // On this path the shared object is changed only after the database write reported
                // a row.
                SolveNorettings.ScanBarcodeType = SelectedScanBarcodeType;
                SolveNorettings.ProductCodeDigit = ProductCodeDigit;
                SolveNorettings.PriceDigit = PriceDigit;
                SolveNorettings.DecimalPriceDigit = decimalPriceDigit;
                SolveNorettings.ScannerSource = ScannerSource;
                SolveNorettings.isSupportScanBarcode = isSupportScanBarcode;
                SolveNorettings.SpeedScannerTurning = SpeedScannerTurning;
                SolveNorettings.isEnableScanSuccessSound = isEnableScanSuccessSound;
                SolveNorettings.isEnableScanFailureSound = isEnableScanFailureSound;
                Utility.Instance.SolveNorettings = SolveNorettings;

                // Utility.Instance.SolveNorettings already holds the new values when listeners
                // are notified.
                _ea.GetEvent<ScanBarcodeSettingsSentEvent>().Publish();
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                // Type 1 reports "DigitalWeight"; types 0 and 2 report "Normal".
                string eventAction = SelectedScanBarcodeType == 1 ? "DigitalWeight" : "Normal";
                SendTrackAnlytics("ScanBarcodeType " + eventAction);
            }
            catch (Exception e)
            {
                // Covers the check, the write and the publish; the dialog stays open after the
                // alert.
                Log.Error(e, "[ScanBarcodeSettings] Save failed — settings NOT persisted");
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), e.Message);
            }
        }

        /// <summary>
        /// Restores defaults: type 0, 4 code and 7 price digits, 2 decimals, scanner support off,
        /// with each setter rebuilding the preview. The sounds and SpeedScannerTurning are
        /// untouched. These values reach the database only through Save, but the cleared scanner
        /// source is written at once.
        /// </summary>
        private void OnReset()
        {
            isSupportScanBarcode = false;
            SelectedScanBarcodeType = 0;
            ProductCodeDigit = 4;
            PriceDigit = 7;
            DecimalPriceDigit = 2;
            // Not awaited, so OnReset returns before the database write finishes.
            OnRefreshScannerSource();
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Any exception raised while showing the alert is caught and ignored.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", SCAN_BARCODE_SETTINGS_DIALOG_HOST);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Sends an App Center event under the view name with the given EventAction.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("ScanBarcodetSettingsView", new Dictionary<string, string>
        {
            { "EventAction", eventAction }
        });
        }

        private static void SendTrackNavigateAnlytics()
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("ScanBarcodetSettingsView", new Dictionary<string, string>
        {
            { "EventAction", "Navigate" }
        });
        }
        /// <summary>
        /// Always true, so the dialog closes without any unsaved-changes check.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Removes the subscription made in the constructor, so source reloads stop after close.
        /// </summary>
        public void OnDialogClosed()
        {
            _ea.GetEvent<MessageSentEvent>().Unsubscribe(MessageSubscribe);
        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            try
            {
                Title = "DialogTitleBarcode".Translate() + " v" + Utility.Instance.Version;
                // Assigned first because the type and digit setters below call SetFormatBarcode,
                // which reads BarcodeTypeLength from it.
                SolveNorettings = Utility.Instance.SolveNorettings;
                SelectedScanBarcodeType = SolveNorettings.ScanBarcodeType;
                ProductCodeDigit = SolveNorettings.ProductCodeDigit;
                PriceDigit = SolveNorettings.PriceDigit;
                // Overwrites the value that the SelectedScanBarcodeType setter derived, so the
                // stored decimal count is the one shown.
                DecimalPriceDigit = SolveNorettings.DecimalPriceDigit;
                ScannerSource = SolveNorettings.ScannerSource;
                isSupportScanBarcode = SolveNorettings.isSupportScanBarcode;
                isEnableScanSuccessSound = SolveNorettings.isEnableScanSuccessSound;
                isEnableScanFailureSound = SolveNorettings.isEnableScanFailureSound;
                SpeedScannerTurning = SolveNorettings.SpeedScannerTurning;
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // Waits 300 ms before showing the error alert.
                await Task.Delay(300);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

    }
}
