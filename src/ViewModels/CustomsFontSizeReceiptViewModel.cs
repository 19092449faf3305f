/*
 * Backs a Prism dialog where the user adjusts a printer's receipt font sizes, header image size
 * and font weight, and sees them in a live preview. When the dialog opens, it reads the printer's
 * saved values from the dialog parameters and builds the choice lists. It then loads the shop,
 * staff and cash register data through RealmManager and Utility and renders sample QR and barcode
 * images. Each of the five font offsets stays a whole number from -10 to 10, and its setter
 * mirrors it into an absolute preview size. Save hands the offsets and selections back to the
 * caller through RequestClose with OK; Cancel returns Cancel with no parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using ZXing;
using MethodBase = System.Reflection.MethodBase;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements IDialogAware, so Prism calls OnDialogOpened when the dialog is shown and closes
    /// it when RequestClose is raised.
    /// </summary>
    public class CustomsFontSizeReceiptViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host identifier passed to ShowAlertDialogAsync, so error alerts are shown inside this
        /// dialog's own host.
        /// </summary>
        private const string COSTOMS_FONT_SIZE_RECEIPT_DIALOG_HOST = "CustomsFontSizeReceiptDialogHost";
        /// <summary>
        /// Created in the constructor and used to read the shop setting and staff record, both when
        /// the dialog opens and after the template editor returns.
        /// </summary>
        private readonly RealmManager _realmManager;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Translated on every read, so the title follows the current language.
        /// </summary>
        public string Title => StringExtenstions.Translate("CustomFontTitle");
        /// <summary>
        /// Raised only by OnCancel and OnSaveSettings; Prism closes the dialog and passes the
        /// result on to whoever opened it.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// The five values below are offsets from a base size, not point sizes. The setters keep
        /// each one a whole number in the range -10 to 10.
        /// </summary>
        private double _headerFontSize;
        private double _subHeaderFontSize;
        private double _orderFontSize;
        private double _summaryFontSize;
        private double _footerFontSize;
        private Shop _shopSetting;
        private Staff _staffData;
        private CashRegister _selectedCashRegister;
        private BitmapImage _footerQRCodeImage;
        private BitmapImage _transactionBarCodeImage;
        private int _barcodeHeight;
        private int _qrCodeHeight;
        private SolveNorettings _solveNorettings;

        /// <summary>
        /// Closing is always allowed, including by the window's own close control, which produces
        /// no OK result.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public double HeaderFontSize
        {
            get => _headerFontSize;
            set
            {
                // Math.Round with no mode uses banker's rounding, so 0.5 becomes 0 and 1.5 becomes
                // 2.
                var newValue = Math.Round(value, 0);
                // Out-of-range values are dropped silently: the old offset stays and no change
                // notification is raised. For example, 9.6 rounds to 10 and is stored with a
                // preview size of 29, while 12 is ignored.
                if (newValue >= -10 && newValue <= 10)
                {
                    SetProperty(ref _headerFontSize, newValue);
                    // The preview size is updated only when the offset is accepted, so the two
                    // never disagree.
                    NewHeaderFontSize = 19 + newValue;
                }
            }
        }

        public double SubHeaderFontSize
        {
            get => _subHeaderFontSize;
            set
            {
                var newValue = Math.Round(value, 0);
                if (newValue >= -10 && newValue <= 10)
                {
                    SetProperty(ref _subHeaderFontSize, newValue);
                    NewSubHeaderFontSize = 19 + newValue;
                }
            }
        }

        public double OrderFontSize
        {
            get => _orderFontSize;
            set
            {
                var newValue = Math.Round(value, 0);
                if (newValue >= -10 && newValue <= 10)
                {
                    SetProperty(ref _orderFontSize, newValue);
                    NewOrderFontSize = 19 + newValue;
                }
            }
        }

        public double SummaryFontSize
        {
            get => _summaryFontSize;
            set
            {
                var newValue = Math.Round(value, 0);
                if (newValue >= -10 && newValue <= 10)
                {
                    SetProperty(ref _summaryFontSize, newValue);
                    NewSummaryFontSize = 19 + newValue;
                    // The grand total follows the summary offset on a base of 25. An offset of -4
                    // gives 15 for the summary and 21 for the grand total.
                    NewGrandTotalFontSize = 25 + newValue;
                }
            }
        }

        public double FooterFontSize
        {
            get => _footerFontSize;
            set
            {
                var newValue = Math.Round(value, 0);
                if (newValue >= -10 && newValue <= 10)
                {
                    SetProperty(ref _footerFontSize, newValue);
                    NewFooterFontSize = 19 + newValue;
                }
            }
        }

        public Shop ShopSetting
        {
            get => _shopSetting;
            set => SetProperty(ref _shopSetting, value);
        }

        public Staff StaffData
        {
            get => _staffData;
            set => SetProperty(ref _staffData, value);
        }

        public CashRegister SelectedCashRegister
        {
            get => _selectedCashRegister;
            set => SetProperty(ref _selectedCashRegister, value);
        }

        public BitmapImage FooterQRCodeImage
        {
            get => _footerQRCodeImage;
            set => SetProperty(ref _footerQRCodeImage, value);
        }

        public BitmapImage TransactionBarCodeImage
        {
            get => _transactionBarCodeImage;
            set => SetProperty(ref _transactionBarCodeImage, value);
        }

        public int BarcodeHeight
        {
            get => _barcodeHeight;
            set => SetProperty(ref _barcodeHeight, value);
        }

        public int QRcodeHeight
        {
            get => _qrCodeHeight;
            set => SetProperty(ref _qrCodeHeight, value);
        }

        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }

        /// <summary>
        /// The absolute sizes the view binds for the preview. Only the offset setters and
        /// OnResetSettings write them.
        /// </summary>
        public double NewHeaderFontSize
        {
            get => _newHeaderFontSize;
            set => SetProperty(ref _newHeaderFontSize, value);
        }

        public double NewSubHeaderFontSize
        {
            get => _newSubHeaderFontSize;
            set => SetProperty(ref _newSubHeaderFontSize, value);
        }

        public double NewOrderFontSize
        {
            get => _newOrderFontSize;
            set => SetProperty(ref _newOrderFontSize, value);
        }

        public double NewSummaryFontSize
        {
            get => _newSummaryFontSize;
            set => SetProperty(ref _newSummaryFontSize, value);
        }

        public double NewGrandTotalFontSize
        {
            get => _newGrandTotalFontSize;
            set => SetProperty(ref _newGrandTotalFontSize, value);
        }

        public double NewFooterFontSize
        {
            get => _newFooterFontSize;
            set => SetProperty(ref _newFooterFontSize, value);
        }

        /// <summary>
        /// The starting values equal the base sizes for a zero offset.
        /// </summary>
        private double _newHeaderFontSize = 19;
        private double _newSubHeaderFontSize = 19;
        private double _newOrderFontSize = 19;
        private double _newSummaryFontSize = 19;
        private double _newGrandTotalFontSize = 25;
        private double _newFooterFontSize = 19;

        private DelegateCommand<string> _decreaseFontSizeCommand;

        /// <summary>
        /// Commands are created on first read and then reused. The string parameter names the
        /// receipt section to change.
        /// </summary>
        public DelegateCommand<string> DecreaseFontSizeCommand =>
            _decreaseFontSizeCommand ?? (_decreaseFontSizeCommand =
                new DelegateCommand<string>(OnDecreaseFontSize));

        private DelegateCommand<string> _increaseFontSizeCommand;

        public DelegateCommand<string> IncreaseFontSizeCommand =>
            _increaseFontSizeCommand ?? (_increaseFontSizeCommand =
                new DelegateCommand<string>(OnIncreaseFontSize));

        private DelegateCommand _resetSettingsCommand;

        public DelegateCommand ResetSettingsCommand =>
            _resetSettingsCommand ?? (_resetSettingsCommand =
                new DelegateCommand(OnResetSettings));

        private DelegateCommand _cancelCommand;

        public DelegateCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand =
                new DelegateCommand(OnCancel));

        private DelegateCommand _saveSettingsCommand;

        public DelegateCommand SaveSettingsCommand =>
            _saveSettingsCommand ?? (_saveSettingsCommand =
                new DelegateCommand(OnSaveSettings));

        private DelegateCommand _editTemplateReceiptCommand;
        public DelegateCommand EditTemplateReceiptCommand => _editTemplateReceiptCommand ??
                                                             (_editTemplateReceiptCommand =
                                                                 new DelegateCommand(OnEditTemplateReceipt));

        private TemplateReceiptAbbreviate _template;


        public TemplateReceiptAbbreviate Template
        {
            get => _template;
            set => SetProperty(ref _template, value);
        }

        private bool _isEditTemplateReceipt;

        /// <summary>
        /// True while the template editor dialog is open.
        /// </summary>
        public bool isEditTemplateReceipt
        {
            get => _isEditTemplateReceipt;
            set => SetProperty(ref _isEditTemplateReceipt, value);
        }

        /// <summary>
        /// Opens the template editor with Show, which does not block. The callback reloads the
        /// template only when the result is OK and the returned "Type" is "Receipt/Delivery". The
        /// flag is cleared whatever the result.
        /// </summary>
        private void OnEditTemplateReceipt()
        {
            isEditTemplateReceipt = true;
            _dialogService.Show("TemplateReceiptAbbreviateView", new DialogParameters(),
                r =>
                {
                    if (r.Result == ButtonResult.OK && r.Parameters.ContainsKey("Type"))
                    {
                        var type = r.Parameters.GetValue<string>("Type");

                        if (type.Equals("Receipt/Delivery"))
                        {
                            // Reads the shop setting again instead of reusing the copy loaded at
                            // open, so Template reflects what the store now holds.
                            ShopSetting = _realmManager.GetShopSetting();
                            Template = ShopSetting.printing_template.receipt_abbreviate;
                        }
                    }

                    isEditTemplateReceipt = false;
                }
            );
        }


        private void OnResetSettings()
        {
            // Selects the last image size (100 %) and the first font weight (1X). Both lists must
            // already have been filled by OnDialogOpened.
            ImageSizeSelected = ImageSizeList[ImageSizeList.Count - 1];
            FontWeightSelected = FontWeightList[0];
            // Zeroing each offset through its setter also sets the matching preview size to its
            // base value.
            HeaderFontSize = 0;
            SubHeaderFontSize = 0;
            OrderFontSize = 0;
            SummaryFontSize = 0;
            FooterFontSize = 0;
            NewHeaderFontSize = 19;
            NewSubHeaderFontSize = 19;
            NewOrderFontSize = 19;
            NewSummaryFontSize = 19;
            NewFooterFontSize = 19;
            NewGrandTotalFontSize = 25;
        }

        private void OnCancel()
        {
            // A cancel result carries no parameters, so the caller receives none of the edited
            // values.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Re-entry guard for OnSaveSettings. It is set on entry and always cleared in the finally
        /// block, even if raising RequestClose throws.
        /// </summary>
        public bool _isActionPerformed { get; set; }

        private void OnSaveSettings()
        {
            if (_isActionPerformed) return;
            _isActionPerformed = true;
            try
            {
                var parameter = new DialogParameters();
                // These fallbacks cover a saved value that matched no list entry. The defaults
                // mirror the list entries for 100 % and 1X.
                if (ImageSizeSelected == null)
                {
                    ImageSizeSelected = new StringData()
                    {
                        name = "100 %",
                        value = "100"
                    };
                }

                if (FontWeightSelected == null)
                {
                    FontWeightSelected = new StringData()
                    {
                        name = "1X",
                        value = "1X"
                    };
                }

                // Only the offsets are sent, not the preview sizes. The image size goes out as its
                // string value, for example "80", and the weight as "1X", "2X" or "3X".
                parameter.Add("HeaderImageSize", ImageSizeSelected.value);
                parameter.Add("HeaderFontSize", HeaderFontSize);
                parameter.Add("SubHeaderFontSize", SubHeaderFontSize);
                parameter.Add("OrderFontSize", OrderFontSize);
                parameter.Add("SummaryFontSize", SummaryFontSize);
                parameter.Add("FooterFontSize", FooterFontSize);
                parameter.Add("FontWeightScale", FontWeightSelected.value);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameter));
            }
            finally
            {
                _isActionPerformed = false;
            }
        }

        /// <summary>
        /// ImageSizeList starts empty and FontWeightList stays null until OnDialogOpened replaces
        /// them.
        /// </summary>
        public CustomsFontSizeReceiptViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;
            _realmManager = new RealmManager();
            ImageSizeList = new ObservableCollection<StringData>();
        }

        /// <summary>
        /// Each click moves the offset by 2 through the setter, so the range check applies. From
        /// 10, an increase tries 12 and is rejected. An offset of 9 loaded from the printer tries
        /// 11 and also stays at 9. An unknown section name changes nothing.
        /// </summary>
        private void OnIncreaseFontSize(string parameter)
        {
            if (parameter.Equals("Header"))
            {
                HeaderFontSize += 2;
            }
            else if (parameter.Equals("SubHeader"))
            {
                SubHeaderFontSize += 2;
            }
            else if (parameter.Equals("Order"))
            {
                OrderFontSize += 2;
            }
            else if (parameter.Equals("Summary"))
            {
                SummaryFontSize += 2;
            }
            else if (parameter.Equals("Footer"))
            {
                FooterFontSize += 2;
            }
        }

        /// <summary>
        /// Mirrors OnIncreaseFontSize. From -10, or from -9, a decrease is rejected and the offset
        /// is unchanged.
        /// </summary>
        private void OnDecreaseFontSize(string parameter)
        {
            if (parameter.Equals("Header"))
            {
                HeaderFontSize -= 2;
            }
            else if (parameter.Equals("SubHeader"))
            {
                SubHeaderFontSize -= 2;
            }
            else if (parameter.Equals("Order"))
            {
                OrderFontSize -= 2;
            }
            else if (parameter.Equals("Summary"))
            {
                SummaryFontSize -= 2;
            }
            else if (parameter.Equals("Footer"))
            {
                FooterFontSize -= 2;
            }
        }

        /// <summary>
        /// Renders a 200x200 QR code with ZXing into a System.Drawing image and saves it as JPEG
        /// into a memory stream. It then loads that stream into a WPF BitmapImage for the preview.
        /// </summary>
        private void GenerateFooterQRcode(string code)
        {
            try
            {
                Image image = null;

                // Create QR code 
                var bitmapImage = new BitmapImage();
                using (var memory = new MemoryStream())
                {
                    var barcodeWriter = new BarcodeWriter()
                    {
                        Format = BarcodeFormat.QR_CODE,
                        Options =
                        {
                            Height = 200,
                            Width = 200,
                            PureBarcode = true
                        }
                    };
                    image = barcodeWriter.Write(code);
                    image.Save(memory, ImageFormat.Jpeg);

                    // Saving leaves the stream positioned at its end. Without rewinding it, the
                    // bitmap would read no data.
                    memory.Position = 0;
                    bitmapImage.BeginInit();
                    bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    // OnLoad makes EndInit read the whole stream at once, so the image stays
                    // usable after the using block disposes the stream.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.UriSource = null;
                    bitmapImage.StreamSource = memory;
                    bitmapImage.EndInit();
                    FooterQRCodeImage = bitmapImage;
                }
            }
            catch (Exception ex)
            {
                // A failure in encoding or decoding is reported as an alert instead of
                // propagating, and the previous preview image is left in place.
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
            }
        }

        /// <summary>
        /// Uses the same pipeline as GenerateFooterQRcode, but draws a CODE_128 barcode 200 wide
        /// and 50 high into TransactionBarCodeImage.
        /// </summary>
        private void GenerateTransactionBarcodeImage(string code)
        {
            try
            {
                Image image = null;

                // Create Barcode code 
                var bitmapImage = new BitmapImage();
                using (var memory = new MemoryStream())
                {
                    var barcodeWriter = new BarcodeWriter()
                    {
                        Format = BarcodeFormat.CODE_128,
                        Options =
                        {
                            Height = 50,
                            Width = 200,
                            PureBarcode = true
                        }
                    };
                    image = barcodeWriter.Write(code);
                    image.Save(memory, ImageFormat.Jpeg);

                    memory.Position = 0;
                    bitmapImage.BeginInit();
                    bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.UriSource = null;
                    bitmapImage.StreamSource = memory;
                    bitmapImage.EndInit();
                    TransactionBarCodeImage = bitmapImage;
                }
            }
            catch (Exception ex)
            {
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
            }
        }

        /// <summary>
        /// Declared async void so callers can fire it without awaiting. Any exception from showing
        /// the alert is swallowed, so reporting an error never throws back into the caller.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(
                    title,
                    content,
                    "",
                    COSTOMS_FONT_SIZE_RECEIPT_DIALOG_HOST,
                    null
                );
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// After the dialog opens, this holds ten entries named "10 %" to "100 %", with values "10"
        /// to "100".
        /// </summary>
        private ObservableCollection<StringData> _imageSizeList;

        public ObservableCollection<StringData> ImageSizeList
        {
            get => _imageSizeList;
            set => SetProperty(ref _imageSizeList, value);
        }

        private StringData _imageSizeSelected;

        public StringData ImageSizeSelected
        {
            get => _imageSizeSelected;
            set => SetProperty(ref _imageSizeSelected, value);
        }

        private ObservableCollection<StringData> _fontWeightList;

        public ObservableCollection<StringData> FontWeightList
        {
            get => _fontWeightList;
            set => SetProperty(ref _fontWeightList, value);
        }

        private StringData _fontWeightSelected;

        public StringData FontWeightSelected
        {
            get => _fontWeightSelected;
            set => SetProperty(ref _fontWeightSelected, value);
        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // Logs the method and type name on entry.
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            try
            {
                // Without a "SelectedPrinter" parameter, the lists, selections and offsets stay as
                // they are. Saving then falls back to the 100 % and 1X defaults.
                if (parameters.ContainsKey("SelectedPrinter"))
                {
                    var selectedPrinter = parameters.GetValue<Printer>("SelectedPrinter");
                    var constImageSizeList = new List<StringData>();
                    // For i from 0 to 9 the size is (i + 1) * 10. For example, i = 2 gives the
                    // name "30 %" and the value "30".
                    for (int i = 0; i < 10; i++)
                    {
                        constImageSizeList.Add(new StringData()
                        {
                            name = string.Format("{0} %", (i + 1) * 10),
                            value = string.Format("{0}", (i + 1) * 10)
                        });
                    }

                    ImageSizeList = new ObservableCollection<StringData>(constImageSizeList);
                    // Matching compares the parsed number with the printer's value, so 50 selects
                    // "50 %". A value that is not a multiple of 10 from 10 to 100, such as 55,
                    // selects nothing. Zero or a negative value selects the last entry, 100 %.
                    if (selectedPrinter.HeaderImageSize > 0)
                    {
                        ImageSizeSelected = ImageSizeList.FirstOrDefault(imageSize =>
                            double.Parse(imageSize.value) == selectedPrinter.HeaderImageSize);
                    }
                    else
                    {
                        ImageSizeSelected = ImageSizeList[ImageSizeList.Count - 1];
                    }

                    FontWeightList = new ObservableCollection<StringData>(
                        new List<StringData>()
                        {
                            new StringData()
                            {
                                name = "1X",
                                value = "1X"
                            },
                            new StringData()
                            {
                                name = "2X",
                                value = "2X"
                            },
                            new StringData()
                            {
                                name = "3X",
                                value = "3X"
                            }
                        });

                    // Matching uses an exact, case-sensitive string comparison. If nothing
                    // matches, the selection is null until save substitutes "1X".
                    FontWeightSelected =
                        FontWeightList.FirstOrDefault(item => item.value.Equals(selectedPrinter.FontWeight));

                    // The saved offsets pass through the setters, so they are rounded. An
                    // out-of-range value is ignored and the offset keeps its current value, which
                    // is 0 on a first open.
                    HeaderFontSize = selectedPrinter.HeaderFontSize;
                    SubHeaderFontSize = selectedPrinter.SubHeaderFontSize;
                    OrderFontSize = selectedPrinter.OrderFontSize;
                    SummaryFontSize = selectedPrinter.SummaryFontSize;
                    FooterFontSize = selectedPrinter.FooterFontSize;
                }

                // The SolveNorettings instance from the Utility singleton supplies the selected
                // cash register and the barcode scale used below.
                SolveNorettings = Utility.Instance.SolveNorettings;


                ShopSetting = _realmManager.GetShopSetting();
                // A missing printing template or a missing abbreviated receipt template both lead
                // to a new template. Its receipt title depends on whether the shop is
                // VAT-registered.
                if (ShopSetting.printing_template != null)
                {
                    var printing_template = ShopSetting.printing_template;
                    if (printing_template.receipt_abbreviate != null)
                    {
                        Template = printing_template.receipt_abbreviate;
                    }
                    else
                    {
                        Template = new TemplateReceiptAbbreviate();
                        Template.receipt_title.value = ShopSetting.register_vat
                            ? StringExtenstions.Translate("CustomFontReceiptTitleAbb")
                            : StringExtenstions.Translate("CustomFontReceiptTitleNoVat");
                    }
                }
                else
                {
                    Template = new TemplateReceiptAbbreviate();
                    Template.receipt_title.value = ShopSetting.register_vat
                        ? StringExtenstions.Translate("CustomFontReceiptTitleAbb")
                        : StringExtenstions.Translate("CustomFontReceiptTitleNoVat");
                }

                // Staff data is reloaded from RealmManager each time the dialog opens.
                StaffData = _realmManager.GetStaff();

                // The cash register is deserialized only when the stored string is not blank.
                // Otherwise SelectedCashRegister keeps its earlier value.
                if (!string.IsNullOrWhiteSpace(SolveNorettings.SelectedCashRegister))
                {
                    SelectedCashRegister = Utility.Instance.DeserializeObject<CashRegister>(
                        SolveNorettings.SelectedCashRegister
                    );
                }

                // Heights are the scale times bases of 100 and 200, truncated by the int cast. A
                // scale of 0.555 gives 55 for the barcode and 111 for the QR code.
                BarcodeHeight = (int) (SolveNorettings.ScaleBarcodeInReceipt * 100);
                QRcodeHeight = (int) (SolveNorettings.ScaleBarcodeInReceipt * 200);

                // Both previews encode the same fixed sample string, not real transaction data.
                GenerateFooterQRcode("ST64000001");
                GenerateTransactionBarcodeImage("ST64000001");
            }
            catch (Exception ex)
            {
                // Any exception above skips the remaining steps. The error is shown in this
                // dialog's host after a 300 ms wait.
                await Task.Delay(300);
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
            }
        }
    }
}
