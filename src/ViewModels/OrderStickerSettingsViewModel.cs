/*
 * Backs a Prism dialog that edits the order sticker label printer settings. When the dialog opens,
 * OnDialogOpened loads the saved setting record from SQLiteHelper. It copies the record's printer
 * mode and dpi into the bound selector properties and turns the comma-separated category ids into
 * Category objects for display. After that, the selector setters and command handlers write
 * straight into that one shared Setting object and raise a change notification for "Setting" so
 * bindings on its fields refresh. Save checks the fields the chosen mode needs, stores the record,
 * publishes OrderStickerSettingsSentEvent and closes with OK. Confirms, alerts and the network
 * scan all appear on the dialog host named by ORDER_STICKER_SETTINGS_DIALOG_HOST.
 */
using solbeto.LabelPrinter;
using Microsoft.AppCenter.Analytics;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Views;
using MaterialDesignThemes.Wpf;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements IDialogAware so the Prism dialog service drives it: OnDialogOpened is its entry
    /// point and RequestClose is how it ends the dialog with a result.
    /// </summary>
    public class OrderStickerSettingsViewModel : BindableBase, IDialogAware
    {
        private string _title = "ตั้งค่า Order Sticker";
        /// <summary>
        /// Identifier of the MaterialDesign DialogHost that every confirm, alert and scan popup in
        /// this class is shown on.
        /// </summary>
        private const string ORDER_STICKER_SETTINGS_DIALOG_HOST = "OrderStickerSettingsDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private bool _isDisplayZoomNot100;
        private string _displayZoomPercentage;
        /// <summary>
        /// Display values for the mode combo box. The same strings are written into
        /// Setting.printerMode and matched in UpdatePrinterSettingsVisibility and in the Chrome,
        /// LAN/WIFI and USB checks, so renaming one means changing all of them.
        /// </summary>
        private List<string> _printingModeList = new List<string> { "LAN/WIFI", "USB", "Chrome" };
        private string _selectedPrintingMode;
        private ObservableCollection<Model.Category> _selectedCategoryObservableList;
        private Model.OrderStickerSetting _setting;
        private Visibility _chromePrinterSettingsVisibility = Visibility.Collapsed;
        private Visibility _lanWifiPrinterSettingsVisibility = Visibility.Collapsed;
        private Visibility _usbPrinterSettingsVisibility = Visibility.Collapsed;
        private Visibility _printerComboBoxVisibility = Visibility.Collapsed;
        private List<string> _availablePrinters = new List<string>();
        private string _selectedPrinter;
        /// <summary>
        /// Offered label printer resolutions; 203 is also the fallback when the stored dpi is zero
        /// or negative.
        /// </summary>
        private List<int> _dpiList = new List<int> { 203, 300 };
        private int _selectedDpi = 203;

        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public bool IsDisplayZoomNot100 { get => _isDisplayZoomNot100; set => SetProperty(ref _isDisplayZoomNot100, value); }
        public string DisplayZoomPercentage { get => _displayZoomPercentage; set => SetProperty(ref _displayZoomPercentage, value); }
        public List<string> PrintingModeList { get => _printingModeList; set => SetProperty(ref _printingModeList, value); }
        public string SelectedPrintingMode
        {
            get => _selectedPrintingMode;
            set
            {
                // SetProperty returns false when the value is unchanged, so selecting the same
                // mode again neither rewrites Setting nor touches the panels. The panels are still
                // updated when Setting is null, which is the case before a record has been loaded.
                if (SetProperty(ref _selectedPrintingMode, value))
                {
                    UpdatePrinterSettingsVisibility(value);
                    if (Setting != null)
                    {
                        // Each known mode writes its own string back and any other value is stored
                        // as is, so printerMode ends up equal to the selection.
                        switch (value)
                        {
                            case "LAN/WIFI": Setting.printerMode = "LAN/WIFI"; break;
                            case "USB": Setting.printerMode = "USB"; break;
                            case "Chrome": Setting.printerMode = "Chrome"; break;
                            default: Setting.printerMode = value; break;
                        }
                        // Change notification is raised for the Setting property itself so that
                        // bindings into its fields re-read them; the same pattern follows every
                        // write to Setting below.
                        RaisePropertyChanged("Setting");
                    }
                }
            }
        }
        public ObservableCollection<Model.Category> SelectedCategoryObservableList { get => _selectedCategoryObservableList; set => SetProperty(ref _selectedCategoryObservableList, value); }
        public Model.OrderStickerSetting Setting { get => _setting; set => SetProperty(ref _setting, value); }
        public Visibility ChromePrinterSettingsVisibility { get => _chromePrinterSettingsVisibility; set => SetProperty(ref _chromePrinterSettingsVisibility, value); }
        public Visibility LanWifiPrinterSettingsVisibility { get => _lanWifiPrinterSettingsVisibility; set => SetProperty(ref _lanWifiPrinterSettingsVisibility, value); }
        public Visibility USBPrinterSettingsVisibility { get => _usbPrinterSettingsVisibility; set => SetProperty(ref _usbPrinterSettingsVisibility, value); }
        public Visibility PrinterComboBoxVisibility { get => _printerComboBoxVisibility; set => SetProperty(ref _printerComboBoxVisibility, value); }
        public List<string> AvailablePrinters { get => _availablePrinters; set => SetProperty(ref _availablePrinters, value); }
        public string SelectedPrinter
        {
            get => _selectedPrinter;
            set
            {
                // Null or empty selections are ignored, so the stored USB name is not cleared by
                // them. A real choice is copied into usbPrinterName and the picker collapses, so
                // one browse gives one pick.
                if (SetProperty(ref _selectedPrinter, value) && !string.IsNullOrEmpty(value))
                {
                    Setting.usbPrinterName = value;
                    PrinterComboBoxVisibility = Visibility.Collapsed;
                    RaisePropertyChanged("Setting");
                }
            }
        }

        public List<int> DpiList { get => _dpiList; set => SetProperty(ref _dpiList, value); }
        public int SelectedDpi
        {
            get => _selectedDpi;
            set
            {
                // Only a changed value reaches Setting. On open, a stored dpi of 300 is written
                // back unchanged, while a stored 0 shows 203 in the combo box but leaves
                // Setting.dpi at 0 until the user picks a value.
                if (SetProperty(ref _selectedDpi, value) && Setting != null)
                {
                    Setting.dpi = value;
                    RaisePropertyChanged("Setting");
                }
            }
        }

        /// <summary>
        /// Each command is created on first access and cached in the backing field below it.
        /// </summary>
        public DelegateCommand ResetCommand => _resetCommand ?? (_resetCommand = new DelegateCommand(OnReset));
        public DelegateCommand TestPrintNormalLabelCommand => _testPrintNormalLabelCommand ?? (_testPrintNormalLabelCommand = new DelegateCommand(OnTestPrintNormalLabel));
        public DelegateCommand SearchPrinterIPAddressCommand => _searchPrinterIPAddressCommand ?? (_searchPrinterIPAddressCommand = new DelegateCommand(OnSearchPrinterIPAddress));
        public DelegateCommand TestPrintBarcodeCommand => _testPrintBarcodeCommand ?? (_testPrintBarcodeCommand = new DelegateCommand(OnTestPrintBarcode));
        public DelegateCommand ToggleIsPrintCenterCommand => _toggleIsPrintCenterCommand ?? (_toggleIsPrintCenterCommand = new DelegateCommand(OnToggleIsPrintCenter));
        public DelegateCommand ToggleIsAutoCloseCommand => _toggleIsAutoCloseCommand ?? (_toggleIsAutoCloseCommand = new DelegateCommand(OnToggleIsAutoClose));
        public DelegateCommand ToggleIsShowPreviewCommand => _toggleIsShowPreviewCommand ?? (_toggleIsShowPreviewCommand = new DelegateCommand(OnToggleIsShowPreview));
        public DelegateCommand ToggleIsAutoPrintCommand => _toggleIsAutoPrintCommand ?? (_toggleIsAutoPrintCommand = new DelegateCommand(OnToggleIsAutoPrint));
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave));
        public DelegateCommand HelpCommand => _helpCommand ?? (_helpCommand = new DelegateCommand(OnHelp));
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));
        public DelegateCommand ClickSpecificCategoryPrintingCommand => _clickSpecificCategoryPrintingCommand ?? (_clickSpecificCategoryPrintingCommand = new DelegateCommand(OnClickSpecificCategoryPrinting));
        public DelegateCommand BrowsePrinterCommand => _browsePrinterCommand ?? (_browsePrinterCommand = new DelegateCommand(OnBrowsePrinter));

        private DelegateCommand _resetCommand;
        private DelegateCommand _testPrintNormalLabelCommand;
        private DelegateCommand _searchPrinterIPAddressCommand;
        private DelegateCommand _testPrintBarcodeCommand;
        private DelegateCommand _toggleIsPrintCenterCommand;
        private DelegateCommand _toggleIsAutoCloseCommand;
        private DelegateCommand _toggleIsShowPreviewCommand;
        private DelegateCommand _toggleIsAutoPrintCommand;
        private DelegateCommand _saveCommand;
        private DelegateCommand _helpCommand;
        private DelegateCommand _cancelCommand;
        private DelegateCommand _clickSpecificCategoryPrintingCommand;
        private DelegateCommand _browsePrinterCommand;

        /// <summary>
        /// The event aggregator is used only to announce a saved setting; the dialog service opens
        /// the category picker.
        /// </summary>
        public OrderStickerSettingsViewModel(IEventAggregator ea, IDialogService dialogService)
        {
            _ea = ea;
            _dialogService = dialogService;
        }

        #region Printer Settings Helpers

        /// <summary>
        /// Collapses every printer panel and the device picker first, then shows only the panel for
        /// the given mode. An unknown or null mode leaves all panels hidden, and because the picker
        /// is never reopened here, switching modes closes an open device list.
        /// </summary>
        private void UpdatePrinterSettingsVisibility(string selectedMode)
        {
            ChromePrinterSettingsVisibility = Visibility.Collapsed;
            LanWifiPrinterSettingsVisibility = Visibility.Collapsed;
            USBPrinterSettingsVisibility = Visibility.Collapsed;
            PrinterComboBoxVisibility = Visibility.Collapsed;

            switch (selectedMode)
            {
                case "Chrome":
                    ChromePrinterSettingsVisibility = Visibility.Visible;
                    break;
                case "LAN/WIFI":
                    LanWifiPrinterSettingsVisibility = Visibility.Visible;
                    break;
                case "USB":
                    USBPrinterSettingsVisibility = Visibility.Visible;
                    break;
            }
        }

        #endregion

        #region Commands Implementation

        /// <summary>
        /// Reads the screen's horizontal DPI through a GDI+ Graphics created for window handle zero
        /// and disposes it right away.
        /// </summary>
        private float GetScreenDPI()
        {
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                return graphics.DpiX;
        }

        /// <summary>
        /// 96 DPI is the Windows 100% scale, so any other value counts as zoomed. For example, 120
        /// DPI gives 120/96*100 = 125 and the text "125%". The 0.01 tolerance absorbs float noise,
        /// and at 100% the percentage text is left as it was.
        /// </summary>
        private void CheckDisplayZoom()
        {
            var dpiX = GetScreenDPI();
            IsDisplayZoomNot100 = Math.Abs(dpiX - 96) > 0.01f;
            if (IsDisplayZoomNot100)
            {
                var zoomPercentage = (int)Math.Round((dpiX / 96) * 100);
                DisplayZoomPercentage = $"{zoomPercentage}%";
            }
        }

        /// <summary>
        /// Each toggle flips one boolean on the shared Setting and announces the change; nothing is
        /// stored until OnSave.
        /// </summary>
        private void OnToggleIsAutoPrint()
        {
            Setting.isAutoPrint = !Setting.isAutoPrint;
            RaisePropertyChanged("Setting");
        }

        private void OnToggleIsShowPreview()
        {
            Setting.isShowPreview = !Setting.isShowPreview;
            RaisePropertyChanged("Setting");
        }

        private void OnToggleIsAutoClose()
        {
            Setting.isAutoClose = !Setting.isAutoClose;
            RaisePropertyChanged("Setting");
        }

        private void OnToggleIsPrintCenter()
        {
            Setting.isPrintCenter = !Setting.isPrintCenter;
            RaisePropertyChanged("Setting");
        }

        /// <summary>
        /// Opens the help link through Utility.OpenUrl.
        /// </summary>
        private void OnHelp()
        {
            Utility.OpenUrl("https://www.youtube.com/watch?v=_K4OebxPb0Y&list=PLLY3S2Fbhi2AWAfgg2ycVs1khlOEdgsuq");
        }

        /// <summary>
        /// In Chrome mode the current edits are stored in the database before the test print, so a
        /// Chrome test also saves them even if the dialog is later cancelled. The native modes only
        /// place the in-memory Setting on Utility.Instance for the print call and store nothing.
        /// </summary>
        private async void OnTestPrintBarcode()
        {
            if (Setting.printerMode.Equals("Chrome", StringComparison.OrdinalIgnoreCase))
            {
                await SQLiteHelper.Instance.SetOrderStickerSetting(Setting); // Ensure latest settings are applied
                LabelPrinterService.Instance.TestPrintWeightBarCodeLabel();
            }
            else
            {
                try
                {
                    Utility.Instance.OrderStickerSetting = Setting; // Set the current setting for printing
                    // The bundled test bitmap is loaded as a WPF BitmapImage, re-encoded to BMP in
                    // memory and read back as a System.Drawing.Bitmap, which is the type the
                    // native print call takes.
                    var uri = new Uri("pack://application:,,,/OBLAREX;component/Images/test_label_barcode.bmp");
                    var originalBitmap = new BitmapImage(uri);

                    using (var stream = new MemoryStream())
                    {
                        var encoder = new BmpBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(originalBitmap));
                        encoder.Save(stream);

                        // The stream is rewound after encoding because Bitmap reads from the
                        // current position.
                        stream.Position = 0;
                        using (var drawingBitmap = new System.Drawing.Bitmap(stream))
                        {

                            // The copy is made while the stream is still open, because a GDI+
                            // bitmap built from a stream depends on that stream; the copy stays
                            // usable after both using blocks dispose their objects.
                            var newBitmap = new System.Drawing.Bitmap(drawingBitmap); // Clone
                            LabelPrinterService.Instance.PrintOrderLabelWithNative(new[] { newBitmap });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If building the image throws, the native print is called with no arguments
                    // instead.
                    LabelPrinterService.Instance.PrintOrderLabelWithNative();
                }
            }
        }

        /// <summary>
        /// Shows a network scan view on this dialog's host and waits for it to close; the value the
        /// host returns is taken as the chosen IP.
        /// </summary>
        private async void OnSearchPrinterIPAddress()
        {
            try
            {
                if (Setting == null)
                {
                    return;
                }

                // A port of 0 or less, or above 65535, is replaced by 9100 for the scan only;
                // Setting.port itself is not changed.
                var port = Setting.port;
                if (port <= 0 || port > 65535)
                {
                    port = 9100;
                }

                var content = new PrinterScanView
                {
                    DataContext = new PrinterScanViewModel(port)
                };
                var selectedValue = await DialogHost.Show(content, ORDER_STICKER_SETTINGS_DIALOG_HOST);
                // Any result that is not a non-blank string leaves ipAddress as it was.
                if (selectedValue is string selectedIp && !string.IsNullOrWhiteSpace(selectedIp))
                {
                    Setting.ipAddress = selectedIp;
                    RaisePropertyChanged("Setting");
                    Serilog.Log.Information("[NetworkPrinterScanner] label printer IP selected from network scan: {0}", selectedIp);
                }
            }
            catch (Exception ex)
            {
                // Errors here are logged only; no alert is shown.
                Serilog.Log.Error(ex, "OnSearchPrinterIPAddress");
            }
        }

        /// <summary>
        /// Follows the same flow as the barcode test but prints the normal label image; the Chrome
        /// branch calls PrintOrderLabelWithChrome with a null first argument.
        /// </summary>
        private async void OnTestPrintNormalLabel()
        {
            if (Setting.printerMode.Equals("Chrome", StringComparison.OrdinalIgnoreCase))
            {
                await SQLiteHelper.Instance.SetOrderStickerSetting(Setting); // Ensure latest settings are applied
                LabelPrinterService.Instance.PrintOrderLabelWithChrome(null, 1, false, true);
            }
            else
            {
                try
                {
                    Utility.Instance.OrderStickerSetting = Setting; // Set the current setting for printing
                    var uri = new Uri("pack://application:,,,/OBLAREX;component/Images/test_label_normal.bmp");
                    var originalBitmap = new BitmapImage(uri);

                    using (var stream = new MemoryStream())
                    {
                        var encoder = new BmpBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(originalBitmap));
                        encoder.Save(stream);

                        stream.Position = 0;
                        using (var drawingBitmap = new System.Drawing.Bitmap(stream))
                        {
                            var newBitmap = new System.Drawing.Bitmap(drawingBitmap); // Clone
                            LabelPrinterService.Instance.PrintOrderLabelWithNative(new[] { newBitmap });
                        }
                    }
                }
                catch (Exception ex)
                {
                    LabelPrinterService.Instance.PrintOrderLabelWithNative();
                }
            }
        }

        /// <summary>
        /// Asks for confirmation on this dialog's host, and only a true result overwrites the
        /// fields with fixed defaults. The reset is made in memory only, so it is kept only if Save
        /// follows.
        /// </summary>
        private void OnReset()
        {
            Utility.Instance.ShowConfirmDialog("", "ResetConfirmationDialog".Translate(), "Yes".Translate(), "No".Translate(), ORDER_STICKER_SETTINGS_DIALOG_HOST, (result) =>
            {
                if (result)
                {
                    Setting.fontSize = 12;
                    Setting.barcodeHeight = 40;
                    Setting.barcodeThickness = 1;
                    Setting.isShowPreview = true;
                    Setting.isAutoPrint = false;
                    Setting.profileNumber = 1;
                    Setting.isAutoClose = true;
                    Setting.isPrintCenter = true;
                    Setting.printableCategories = string.Empty;
                    Setting.printerMode = "Chrome";
                    Setting.ipAddress = "";
                    Setting.port = 9100;
                    Setting.usbPrinterName = "";
                    Setting.labelWidthMM = 50;
                    Setting.labelHeightMM = 30;
                    Setting.labelXOffset = 0;
                    Setting.labelPadding = 0;

                    // The mode setter acts only when the previous selection differed, so the
                    // explicit UpdatePrinterSettingsVisibility call covers the case where Chrome
                    // was already selected.
                    SelectedPrintingMode = "Chrome";
                    UpdatePrinterSettingsVisibility("Chrome");
                    PrinterComboBoxVisibility = Visibility.Collapsed;
                    RaisePropertyChanged("Setting");
                }
            });
        }

        /// <summary>
        /// Returns a translated message for the first rule that fails, or null when the settings
        /// can be saved. LAN/WIFI needs a non-blank IP and a port from 1 to 65535, and USB needs a
        /// non-blank printer name. Chrome and any other mode pass without checks, and the mode is
        /// compared ignoring case.
        /// </summary>
        private string hasIssuesBeforeSaving()
        {
            // Validate LAN/WIFI settings
            if (Setting.printerMode.Equals("LAN/WIFI", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(Setting.ipAddress))
                {
                    return "IPAddressRequired".Translate();
                }
                if (Setting.port <= 0 || Setting.port > 65535)
                {
                    return "PortMustBe1To65535".Translate();
                }
            }
            // Validate USB settings
            else if (Setting.printerMode.Equals("USB", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(Setting.usbPrinterName))
                {
                    return "USBPrinterNameRequired".Translate();
                }
            }

            return null;
        }

        /// <summary>
        /// Validation runs before anything is written. The event is published only after the
        /// database write completes, and the dialog closes last. If the write throws, its message
        /// is shown and the dialog stays open.
        /// </summary>
        private async void OnSave()
        {
            try
            {
                var hasIssue = hasIssuesBeforeSaving();
                if (!string.IsNullOrEmpty(hasIssue))
                {
                    ShowAlertDialog("Error".Translate(), hasIssue);
                    return;
                }

                await SQLiteHelper.Instance.SetOrderStickerSetting(Setting);
                _ea.GetEvent<OrderStickerSettingsSentEvent>().Publish();
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            catch (Exception ex)
            {
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        /// <summary>
        /// Closes with Cancel and writes nothing itself; earlier Chrome test prints may already
        /// have stored the edits.
        /// </summary>
        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Passes the current selection so the picker starts from it. On OK the returned list
        /// replaces the displayed collection, and its ids are joined into printableCategories, so
        /// ids a and b become "a,b". Any other result changes nothing.
        /// </summary>
        private void OnClickSpecificCategoryPrinting()
        {
            var dialogParams = new DialogParameters();
            dialogParams.Add("Title", "AddCategoryPrinter".Translate() + " v" + Utility.Instance.Version);
            dialogParams.Add("SubTitle", "SpecifyCategoryForPrinter".Translate());
            dialogParams.Add("RestoreSpecificPrintingCategories", SelectedCategoryObservableList.ToList());

            _dialogService.ShowDialogSafe("SpecificPrintingCategoryView", dialogParams, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var specificPrintingCategories = r.Parameters.GetValue<List<Model.Category>>("SpecificPrintingCategories");
                    SelectedCategoryObservableList = new ObservableCollection<Model.Category>(specificPrintingCategories);
                    var idArray = specificPrintingCategories.Select(x => x._id).ToList();
                    Setting.printableCategories = string.Join(",", idArray);
                    RaisePropertyChanged("Setting"); // Notify that Setting has changed
                }
            });
        }

        /// <summary>
        /// Works as a toggle: a second click hides the open picker without listing devices again.
        /// </summary>
        private void OnBrowsePrinter()
        {
            try
            {
                // If already visible, toggle to collapse
                if (PrinterComboBoxVisibility == Visibility.Visible)
                {
                    PrinterComboBoxVisibility = Visibility.Collapsed;
                    return;
                }

                // Get printers and COM ports
                var printers = LabelPrinterService.Instance.GetAvailablePrinters();
                // Printer names come first and COM port names follow in one list, so either kind
                // can be chosen through SelectedPrinter and stored as the USB printer name.
                var comPorts = LabelPrinterService.Instance.GetAvailableCOMPorts();

                var combinedDevices = new List<string>();
                combinedDevices.AddRange(printers);
                combinedDevices.AddRange(comPorts);

                // With no devices the picker stays hidden and the previous AvailablePrinters list
                // is kept.
                if (combinedDevices.Count == 0)
                {
                    ShowAlertDialog("No Devices Found", "No printers or COM ports were found on this system.");
                    return;
                }

                // Update available devices list
                AvailablePrinters = combinedDevices;

                // Show combobox
                PrinterComboBoxVisibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                ShowAlertDialog("Error", "Failed to get device list: " + ex.Message);
            }
        }

        /// <summary>
        /// Lets synchronous callers show an alert on this dialog's host without awaiting it; any
        /// exception raised while showing the alert is discarded.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", ORDER_STICKER_SETTINGS_DIALOG_HOST);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends an AppCenter event under the view name with the given action as its only property.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            var properties = new Dictionary<string, string>
            {
                { "EventAction", eventAction }
            };
            Analytics.TrackEvent("OrderStickerSettingsView", properties);
        }

        /// <summary>
        /// Sends the same event with the fixed action "Navigate"; it is called once the dialog has
        /// loaded without error.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            var properties = new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            };
            Analytics.TrackEvent("OrderStickerSettingsView", properties);
        }


        #endregion

        #region IDialogAware Implementation
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is always allowed; there is no check for unsaved changes.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Entry point called by the Prism dialog service. Setting must be assigned before
        /// SelectedPrintingMode and SelectedDpi, because their setters copy values into Setting
        /// only when it is non-null.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Serilog.Log.Information($"{System.Reflection.MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");

            try
            {
                Title = "DialogTitleOrderSticker".Translate() + " v" + Utility.Instance.Version;
                CheckDisplayZoom();
                Setting = await SQLiteHelper.Instance.GetOrderStickerSetting();
                // The mode setter writes the same value back into Setting and shows its panel when
                // it differs from the current selection.
                SelectedPrintingMode = Setting.printerMode; 
                SelectedDpi = Setting.dpi > 0 ? Setting.dpi : 203;

                // Update visibility based on saved mode
                UpdatePrinterSettingsVisibility(SelectedPrintingMode);

                // Empty entries are dropped and each id is trimmed, so " a, ,b" becomes "a" and
                // "b", and an empty string gives an empty list.
                List<string> idList = Setting.printableCategories
                     .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                     .Select(id => id.Trim())
                     .ToList();

                var specificCategoryList = await SQLiteHelper.Instance.GetCategoriesByIds(idList);
                SelectedCategoryObservableList = new ObservableCollection<Model.Category>(specificCategoryList);

                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // Waits briefly and then shows the error on the dialog host; the dialog stays open
                // with whatever had been loaded before the failure.
                await Task.Delay(300);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }
        #endregion
    }
}
