/*
 * Backs the printer settings dialog: it edits one printer, either the existing one passed in for
 * an update or a new one with a fresh GUID, by mirroring its fields into bindable properties. Many
 * setters write straight through to SelectedPrinter, and the type and width setters also recompute
 * PrintScale and the receipt white space, so LoadData has to assign them in a fixed order.
 * OnConnect checks the input and the restaurant printer limit, then adds or updates the printer
 * and its category links inside one SQLite transaction. OnDeletePrinter rewrites the whole printer
 * table. OnTestPrinter renders the test receipt view and sends it either as a raster image or
 * through the Windows print system. The early returns and catch blocks of both transactional
 * methods roll the transaction back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing.Printing;
using System.Linq;
using System.Reflection;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.AppCenter.Analytics;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Model;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using MaterialDesignThemes.Wpf;
using solbeto.Helper;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements Prism's IDialogAware: the dialog service passes Title, SelectedPrinter and
    /// isUpdate into OnDialogOpened, listens on RequestClose for OK or Cancel, and CanCloseDialog
    /// never blocks closing.
    /// </summary>
    public class PrinterSettingsViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Name of the MaterialDesign DialogHost that the alert, confirm, network scan and
        /// package-limit dialogs in this class are shown on.
        /// </summary>
        private const string PRINTER_SETTINGS_DIALOG_HOST = "PrinterSettingsDialogHost";

        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private readonly Services.IShopsRepository _repository;

        private string _title = "";
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private bool _isLoading;
        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// OnTestPrinter looks up the element named RootReceipt inside this view and captures it,
        /// so the view must be assigned before a test print runs.
        /// </summary>
        public ReceiptTestTemplateView _ReceiptTestTemplateView
        {
            get => _receiptTestTemplateView;
            set { SetProperty(ref _receiptTestTemplateView, value); }
        }

        private ReceiptTestTemplateView _receiptTestTemplateView;

        private ObservableCollection<string> _printerTypeList;
        public ObservableCollection<string> PrinterTypeList
        {
            get => _printerTypeList;
            set => SetProperty(ref _printerTypeList, value);
        }

        private List<string> _printWidthList;
        public List<string> PrintWidthList
        {
            get
            {
                // Created on first read and never replaced, so this property raises no change
                // notification; the three entries are fixed.
                return _printWidthList ?? (_printWidthList = new List<string>()
                {
                    "58mm",
                    "76mm",
                    "80mm"
                });
            }
        }

        private ObservableCollection<string> _printerNameList;
        public ObservableCollection<string> PrinterNameList
        {
            get => _printerNameList;
            set => SetProperty(ref _printerNameList, value);
        }


        private bool _isDefault;
        public bool isDefault
        {
            get => _isDefault;
            set
            {
                // Like most toggles here, the setter writes through to SelectedPrinter, so a
                // printer must be loaded before it is set. LoadData also goes through this setter,
                // so loading a printer logs a SetDefault analytics event as well.
                SetProperty(ref _isDefault, value);
                SelectedPrinter.isDefault = value;
                SendTrackAnlytics("SetDefault");
            }
        }


        private int _selectedPrinterType;
        public int SelectedPrinterType
        {
            get => _selectedPrinterType;
            set
            {
                // SetProperty runs first so the PrintScale setter and SetDataPrintScale below
                // already see the new type. For example, switching from 1 to 0 first loads the
                // stored PrintScaleThermal. If SolveNorettings is set, the preset "383" or "570"
                // then replaces it, depending on the width.
                SetProperty(ref _selectedPrinterType, value);
                //PrinterType { 0 ครัวร้าน 1 เครื่องพิมพ์ทั่วไป 2 เครื่องพิมพ์ Dot Matrix, 3 สั่ง ESC/POS }

                string eventAction = "";

                // Types 1 and 2 share the all-device scale, and 0 and 3 share the thermal scale.
                // Any other value leaves PrintScale untouched and sends the analytics action
                // "PrinterType " with an empty suffix.
                if (value == 1)
                {
                    PrintScale = SelectedPrinter.PrintScaleAllDevice;
                    eventAction = "AllDevice";
                }
                else if (value == 2)
                {
                    PrintScale = SelectedPrinter.PrintScaleAllDevice;
                    eventAction = "DotMatrix";
                }
                else if (value == 0 || value == 3)
                {
                    PrintScale = SelectedPrinter.PrintScaleThermal;
                    eventAction = "Thermal";
                }
                // Runs for every type value, so a type change always re-applies the width presets
                // when SolveNorettings is available.
                SetDataPrintScale(SelectedPrintWidth);
                SendTrackAnlytics("PrinterType " + eventAction);
            }
        }

        private int _selectedPrinterInterface;
        public int SelectedPrinterInterface
        {
            get => _selectedPrinterInterface;
            set
            {
                SetProperty(ref _selectedPrinterInterface, value);
                // 0 USB 1 Network
                string eventAction = value == 1 ? "Network" : "USB";

                // The list always has four entries, and their positions 0 to 3 line up with the
                // printer type codes. For a network interface, entries 1 and 2 get a prefix
                // marker, and OnConnect refuses types 1 and 2 on a network printer.
                var printerTypeList = value != 0 ? new List<string>() { "ImageAndTextAndGPrinter".Translate(), "(ไม่รองรับ) " + "WindowsPrintAndStarEpson".Translate(), "(ไม่รองรับ) Dot Matrix", "Epson รุ่นใหม่" } :
                    new List<string>() { "ImageAndTextAndGPrinter".Translate(), "WindowsPrintAndStarEpson".Translate(), "Dot Matrix", "Epson รุ่นใหม่" };
                // A new collection is assigned instead of editing the old one, so the change
                // notification replaces the whole item source.
                PrinterTypeList = new ObservableCollection<string>(printerTypeList);
                SendTrackAnlytics("PrinterInterface " + eventAction);
            }
        }

        private int _selectedPrintWidth;
        public int SelectedPrintWidth
        {
            get => _selectedPrintWidth;
            set
            {
                SetProperty(ref _selectedPrintWidth, value);
                // Any width change re-applies the scale and footer presets for the current type,
                // overwriting a scale the user typed earlier.
                SetDataPrintScale(value);
            }
        }

        private string _printScale;
        public string PrintScale
        {
            get => _printScale;
            set
            {
                SetProperty(ref _printScale, value);
                // The typed scale is stored in whichever of the two scale fields matches the
                // current type, so thermal and non-thermal scales are kept separately on the
                // printer.
                if (SelectedPrinterType == 0 || SelectedPrinterType == 3)
                {
                    SelectedPrinter.PrintScaleThermal = PrintScale;
                }
                else
                {
                    SelectedPrinter.PrintScaleAllDevice = PrintScale;
                }
            }
        }

        private string _selectedPrinterName;
        public string SelectedPrinterName
        {
            get => _selectedPrinterName;
            set
            {
                SetProperty(ref _selectedPrinterName, value);
                // Unlike the other write-through setters, this one tolerates a null
                // SelectedPrinter, so it can be set before a printer is loaded.
                if (SelectedPrinter != null)
                {
                    SelectedPrinter.PrinterName = value;
                }
            }
        }

        private bool _isEnableReceipt;
        public bool isEnableReceipt
        {
            get => _isEnableReceipt;
            set
            {
                // The isEnable and isShow setters from here down write straight into
                // SelectedPrinter. Most of the isEnable ones also send an analytics event named
                // after the option, and LoadData triggers them too when it copies values in.
                SetProperty(ref _isEnableReceipt, value);
                SelectedPrinter.isEnableReceipt = value;
                SendTrackAnlytics("EnableReceipt");
            }
        }

        private ObservableCollection<Category> _selectedCategoryObservableList;
        public ObservableCollection<Category> SelectedCategoryObservableList
        {
            get => _selectedCategoryObservableList;
            set
            {
                SetProperty(ref _selectedCategoryObservableList, value);
            }
        }

        /// <summary>
        /// The copy counts are kept as text for the input boxes. OnConnect parses each one with
        /// int.Parse only when its matching toggle is on and stores 1 otherwise, so "abc" fails the
        /// save only while that option is enabled.
        /// </summary>
        private string _numberCopyReceipt;
        public string NumberCopyReceipt
        {
            get => _numberCopyReceipt;
            set
            {
                SetProperty(ref _numberCopyReceipt, value);
            }
        }

        private string _numberCopyReceiptDelivery;
        public string NumberCopyReceiptDelivery
        {
            get => _numberCopyReceiptDelivery;
            set
            {
                SetProperty(ref _numberCopyReceiptDelivery, value);
            }
        }

        private string _numberCopyOrder;
        public string NumberCopyOrder
        {
            get => _numberCopyOrder;
            set
            {
                SetProperty(ref _numberCopyOrder, value);
            }
        }

        private bool _isEnableNameMultipleLine;
        public bool isEnableNameMultipleLine
        {
            get => _isEnableNameMultipleLine;
            set
            {
                SetProperty(ref _isEnableNameMultipleLine, value);
                SelectedPrinter.isEnableNameMultipleLine = value;
                SendTrackAnlytics("EnableNameMultipleLine");
            }
        }

        private bool _isEnableOrder;
        public bool isEnableOrder
        {
            get => _isEnableOrder;
            set
            {
                SetProperty(ref _isEnableOrder, value);
                SelectedPrinter.isEnableOrder = value;
                SendTrackAnlytics("EnableOrder");
            }
        }

        private bool _isEnableReceiptDelivery;
        public bool isEnableReceiptDelivery
        {
            get => _isEnableReceiptDelivery;
            set
            {
                SetProperty(ref _isEnableReceiptDelivery, value);
                SelectedPrinter.isEnableReceiptDelivery = value;
                SendTrackAnlytics("EnableReceiptDelivery");
            }
        }

        private bool _isEnableCashDrawer;
        public bool isEnableCashDrawer
        {
            get => _isEnableCashDrawer;
            set
            {
                SetProperty(ref _isEnableCashDrawer, value);
                SelectedPrinter.isEnableCashDrawer = value;
                SendTrackAnlytics("EnableCashDrawer");
            }
        }

        private bool _isEnableCutPaper;
        public bool isEnableCutPaper
        {
            get => _isEnableCutPaper;
            set
            {
                SetProperty(ref _isEnableCutPaper, value);
                SelectedPrinter.isEnableCutPaper = value;
                SendTrackAnlytics("EnableCutPaper");
            }
        }

        private bool _isEnableBeepSound;
        public bool isEnableBeepSound
        {
            get => _isEnableBeepSound;
            set
            {
                SetProperty(ref _isEnableBeepSound, value);
                SelectedPrinter.isEnableBeepSound = value;
                SendTrackAnlytics("EnableBeepSound");
            }
        }

        private bool _isEnablePauseSale;
        public bool isEnablePauseSale
        {
            get => _isEnablePauseSale;
            set
            {
                SetProperty(ref _isEnablePauseSale, value);
                SelectedPrinter.isEnablePauseSale = value;
                SendTrackAnlytics("EnablePauseSale");
            }
        }

        private string _numberCopyPauseSale;
        public string NumberCopyPauseSale
        {
            get => _numberCopyPauseSale;
            set
            {
                SetProperty(ref _numberCopyPauseSale, value);
            }
        }

        /// <summary>
        /// The pause-sale type and first position have no write-through; OnConnect copies them onto
        /// the printer unchanged.
        /// </summary>
        private string _printPauseSaleType;
        public string PrintPauseSaleType
        {
            get => _printPauseSaleType;
            set
            {
                SetProperty(ref _printPauseSaleType, value);
            }
        }

        private string _printPauseSaleFirstPosition;
        public string PrintPauseSaleFirstPosition
        {
            get => _printPauseSaleFirstPosition;
            set
            {
                SetProperty(ref _printPauseSaleFirstPosition, value);
            }
        }

        
        /// <summary>
        /// Write-through without an analytics event, as with the isShow toggles further down.
        /// </summary>
        private bool _isEnableReceiptNote;
        public bool isEnableReceiptNote
        {
            get => _isEnableReceiptNote;
            set
            {
                SetProperty(ref _isEnableReceiptNote, value);
                SelectedPrinter.isEnableReceiptNote = value;
            }
        }
        
        /// <summary>
        /// ReceiptSize and ToppingLayout are only stored on the printer when OnConnect runs.
        /// </summary>
        private string _receiptSize;
        public string ReceiptSize
        {
            get => _receiptSize;
            set
            {
                SetProperty(ref _receiptSize, value);
                
            }
        }

        private string _toppingLayout;
        public string ToppingLayout
        {
            get => _toppingLayout;
            set
            {
                SetProperty(ref _toppingLayout, value);
                
            }
        }

        /// <summary>
        /// Filled once in the constructor. LoadData picks SelectedFontScale from it by matching
        /// value, and OnConnect and OnTestPrinter read SelectedFontScale.value, so a matching entry
        /// is needed before either of them runs.
        /// </summary>
        private List<FontScale> _fontScaleList;
        public List<FontScale> FontScaleList
        {
            get => _fontScaleList;
            set
            {
                SetProperty(ref _fontScaleList, value);
            }
        }

        private FontScale _selectedFontScale;
        public FontScale SelectedFontScale
        {
            get => _selectedFontScale;
            set
            {
                SetProperty(ref _selectedFontScale, value);
            }
        }

        /// <summary>
        /// SetDataPrintScale assigns the footer from the SolveNorettings values for the type and
        /// width, and LoadData assigns it from the stored printer. OnConnect stores it with
        /// int.Parse, and OnTestPrinter uses it to work out the paper feed before the cut.
        /// </summary>
        private string _whiteSpaceFooterReceipt;
        public string WhiteSpaceFooterReceipt
        {
            get => _whiteSpaceFooterReceipt;
            set
            {
                SetProperty(ref _whiteSpaceFooterReceipt, value);
            }
        }

        private string _whiteSpaceHeaderReceipt;
        public string WhiteSpaceHeaderReceipt
        {
            get => _whiteSpaceHeaderReceipt;
            set
            {
                SetProperty(ref _whiteSpaceHeaderReceipt, value);
            }
        }

        private int _printerType;
        public int PrinterType
        {
            get => _printerType;
            set => SetProperty(ref _printerType, value);
        }

        private int _printWidth;
        public int PrintWidth
        {
            get => _printWidth;
            set => SetProperty(ref _printWidth, value);
        }

        /// <summary>
        /// The starting value of 19 is the same one OnTestPrinter uses for a thermal printer at
        /// width 0, before the font scale is applied.
        /// </summary>
        private double _receiptFontSize = 19;
        public double ReceiptFontSize
        {
            get => _receiptFontSize;
            set => SetProperty(ref _receiptFontSize, value);
        }

        /// <summary>
        /// Set by OnTestPrinter before capture: 360 or 720 for thermal types, and the all-device
        /// scale value for the other types.
        /// </summary>
        private int _receiptWidth;
        public int ReceiptWidth
        {
            get => _receiptWidth;
            set => SetProperty(ref _receiptWidth, value);
        }

        /// <summary>
        /// Taken from Utility when the dialog loads and again on each
        /// UpdateTemplatePauseSaleSentEvent. While it is null, SetDataPrintScale skips the scale
        /// and footer presets. OnConnect reads isEnableRestaurant from it when the restaurant
        /// package is active.
        /// </summary>
        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }

        /// <summary>
        /// Supplies limit_restaurant_printer for OnConnect; while it is null the printer limit is
        /// not checked.
        /// </summary>
        private UserPackageBalancesData _packageBalance;
        public UserPackageBalancesData PackageBalance
        {
            get => _packageBalance;
            set => SetProperty(ref _packageBalance, value);
        }

        /// <summary>
        /// True only when the shop is VAT-registered and its product prices do not include tax.
        /// </summary>
        private bool _isTaxExclusive;
        public bool isTaxExclusive
        {
            get => _isTaxExclusive;
            set => SetProperty(ref _isTaxExclusive, value);
        }

        /// <summary>
        /// The printer being edited. Write-through setters change this object at once, while
        /// OnConnect copies the remaining values onto it when saving.
        /// </summary>
        private Printer _selectedPrinter;
        public Printer SelectedPrinter
        {
            get => _selectedPrinter;
            set => SetProperty(ref _selectedPrinter, value);
        }

        /// <summary>
        /// Every saved printer, loaded from SQLite in LoadData. It is used for duplicate checks and
        /// default handling, and it is written back in full on delete.
        /// </summary>
        private List<Printer> _printerList;
        public List<Printer> PrinterList
        {
            get => _printerList;
            set => SetProperty(ref _printerList, value);
        }

        /// <summary>
        /// Chooses between editing the passed-in printer, matched by _id on save, and adding a new
        /// one, which is refused if its name or IP and port already exist.
        /// </summary>
        private bool _isUpdate;
        public bool isUpdate
        {
            get => _isUpdate;
            set => SetProperty(ref _isUpdate, value);
        }

        private bool _isShowProductCode;
        public bool isShowProductCode
        {
            get => _isShowProductCode;
            set
            {
                SetProperty(ref _isShowProductCode, value);
                SelectedPrinter.isShowProductCode = value;
            }
        }

        private bool _isShowCopiedText;
        public bool isShowCopiedText
        {
            get => _isShowCopiedText;
            set
            {
                SetProperty(ref _isShowCopiedText, value);
                SelectedPrinter.isShowCopiedText = value;
            }
        }

        private bool _isShowNumberCopiedText;
        public bool isShowNumberCopiedText
        {
            get => _isShowNumberCopiedText;
            set
            {
                SetProperty(ref _isShowNumberCopiedText, value);
                SelectedPrinter.isShowNumberCopiedText = value;
            }
        }

        private bool _isEnablePricePerUnit;
        public bool isEnablePricePerUnit
        {
            get => _isEnablePricePerUnit;
            set
            {
                SetProperty(ref _isEnablePricePerUnit, value);
                SelectedPrinter.isEnablePricePerUnit = value;
            }
        }

        private bool _isShowBarcodeInOrderReceipt;
        public bool isShowBarcodeInOrderReceipt
        {
            get => _isShowBarcodeInOrderReceipt;
            set
            {
                SetProperty(ref _isShowBarcodeInOrderReceipt, value);
                SelectedPrinter.isShowBarcodeInOrderReceipt = value;
            }
        }

        private bool _isShowAbbreviateMemberName;
        public bool isShowAbbreviateMemberName
        {
            get => _isShowAbbreviateMemberName;
            set
            {
                SetProperty(ref _isShowAbbreviateMemberName, value);
                SelectedPrinter.isShowAbbreviateMemberName = value;
            }
        }

        private bool _isEnablePrintTableEvent;
        public bool isEnablePrintTableEvent
        {
            get => _isEnablePrintTableEvent;
            set
            {
                SetProperty(ref _isEnablePrintTableEvent, value);
                SelectedPrinter.isEnablePrintTableEvent = value;
            }
        }

        private bool _isShowOrderDivider;
        public bool isShowOrderDivider
        {
            get => _isShowOrderDivider;
            set
            {
                SetProperty(ref _isShowOrderDivider, value);
                SelectedPrinter.isShowOrderDivider = value;
            }
        }

        private bool _isEnableDiscountPerUnit;
        public bool isEnableDiscountPerUnit
        {
            get => _isEnableDiscountPerUnit;
            set
            {
                SetProperty(ref _isEnableDiscountPerUnit, value);
                SelectedPrinter.isEnableDiscountPerUnit = value;
            }
        }

        private bool _isEnableTakeHome;
        public bool isEnableTakeHome
        {
            get => _isEnableTakeHome;
            set
            {
                SetProperty(ref _isEnableTakeHome, value);
                SelectedPrinter.isEnableTakeHome = value;
            }
        }

        private bool _isEnableShopName;
        public bool isEnableShopName
        {
            get => _isEnableShopName;
            set
            {
                SetProperty(ref _isEnableShopName, value);
                SelectedPrinter.isEnableShopName = value;
            }
        }

        private bool _isEnableNoteBill;
        public bool isEnableNoteBill
        {
            get => _isEnableNoteBill;
            set
            {
                SetProperty(ref _isEnableNoteBill, value);
                SelectedPrinter.isEnableNoteBill = value;
            }
        }

        private bool _isEnableReceiptNoteRestaurant;
        public bool isEnableReceiptNoteRestaurant
        {
            get => _isEnableReceiptNoteRestaurant;
            set
            {
                SetProperty(ref _isEnableReceiptNoteRestaurant, value);
                SelectedPrinter.isEnableReceiptNoteRestaurant = value;
            }
        }

        private bool _isEnableReceiptShopNameRestaurant;
        public bool isEnableReceiptShopNameRestaurant
        {
            get => _isEnableReceiptShopNameRestaurant;
            set
            {
                SetProperty(ref _isEnableReceiptShopNameRestaurant, value);
                SelectedPrinter.isEnableReceiptShopNameRestaurant = value;
            }
        }


        /// <summary>
        /// Each command is built on first access and cached. The toggle commands just flip their
        /// bool property, so the setter does the write-through and the analytics.
        /// </summary>
        private DelegateCommand _testPrinterCommand;
        public DelegateCommand TestPrinterCommand => _testPrinterCommand ?? (_testPrinterCommand = new DelegateCommand(OnTestPrinter));

        private DelegateCommand _searchPrinterIPAddressCommand;
        public DelegateCommand SearchPrinterIPAddressCommand => _searchPrinterIPAddressCommand ?? (_searchPrinterIPAddressCommand = new DelegateCommand(OnSearchPrinterIPAddress));

        private DelegateCommand _togglePrinterDefaultCommand;
        public DelegateCommand TogglePrinterDefaultCommand => _togglePrinterDefaultCommand ?? (_togglePrinterDefaultCommand = new DelegateCommand(OnTogglePrinterDefault));

        private DelegateCommand _toggleEnableCashDrawerCommand;
        public DelegateCommand ToggleEnableCashDrawerCommand => _toggleEnableCashDrawerCommand ?? (_toggleEnableCashDrawerCommand = new DelegateCommand(OnToggleEnableCashDrawer));

        private DelegateCommand _toggleEnableCutPaperCommand;
        public DelegateCommand ToggleEnableCutPaperCommand => _toggleEnableCutPaperCommand ?? (_toggleEnableCutPaperCommand = new DelegateCommand(OnToggleEnableCutPaper));

        private DelegateCommand _toggleEnableBeepSoundCommand;
        public DelegateCommand ToggleEnableBeepSoundCommand => _toggleEnableBeepSoundCommand ?? (_toggleEnableBeepSoundCommand = new DelegateCommand(OnToggleEnableBeepSound));

        private DelegateCommand _toggleEnableNameMultipleLineCommand;
        public DelegateCommand ToggleEnableNameMultipleLineCommand => _toggleEnableNameMultipleLineCommand ?? (_toggleEnableNameMultipleLineCommand = new DelegateCommand(OnToggleEnableNameMultipleLine));

        private DelegateCommand _toggleEnableReceiptDeliveryCommand;
        public DelegateCommand ToggleEnableReceiptDeliveryCommand => _toggleEnableReceiptDeliveryCommand ?? (_toggleEnableReceiptDeliveryCommand = new DelegateCommand(OnToggleEnableReceiptDelivery));

        private DelegateCommand _toggleEnableOrderCommand;
        public DelegateCommand ToggleEnableOrderCommand => _toggleEnableOrderCommand ?? (_toggleEnableOrderCommand = new DelegateCommand(OnToggleEnableOrder));

        private DelegateCommand _toggleEnablePauseSaleCommand;
        public DelegateCommand ToggleEnablePauseSaleCommand => _toggleEnablePauseSaleCommand ?? (_toggleEnablePauseSaleCommand = new DelegateCommand(OnToggleEnablePauseSale));

        private DelegateCommand _clickSpecificCategoryPrintingCommand;
        public DelegateCommand ClickSpecificCategoryPrintingCommand => _clickSpecificCategoryPrintingCommand ?? (_clickSpecificCategoryPrintingCommand = new DelegateCommand(OnClickSpecificCategoryPrinting));

        private DelegateCommand _toggleEnableReceiptNoteCommand;
        public DelegateCommand ToggleEnableReceiptNoteCommand => _toggleEnableReceiptNoteCommand ?? (_toggleEnableReceiptNoteCommand = new DelegateCommand(OnToggleEnableReceiptNote));

        private DelegateCommand _customsFontSizeReceiptCommand;
        public DelegateCommand CustomsFontSizeReceiptCommand => _customsFontSizeReceiptCommand ?? (_customsFontSizeReceiptCommand = new DelegateCommand(OnCustomsFontSizeReceipt));

        private DelegateCommand _toggleEnablePricePerUnitCommand;
        public DelegateCommand ToggleEnablePricePerUnitCommand => _toggleEnablePricePerUnitCommand ?? (_toggleEnablePricePerUnitCommand = new DelegateCommand(OnToggleEnablePricePerUnit));

        private DelegateCommand _toggleShowProductCodeCommand;
        public DelegateCommand ToggleShowProductCodeCommand => _toggleShowProductCodeCommand ?? (_toggleShowProductCodeCommand = new DelegateCommand(OnToggleShowProductCode));

        private DelegateCommand _toggleShowCopiedTextCommand;
        public DelegateCommand ToggleShowCopiedTextCommand => _toggleShowCopiedTextCommand ?? (_toggleShowCopiedTextCommand = new DelegateCommand(OnToggleShowCopiedText));

        private DelegateCommand _toggleShowNumberCopiedTextCommand;
        public DelegateCommand ToggleShowNumberCopiedTextCommand => _toggleShowNumberCopiedTextCommand ?? (_toggleShowNumberCopiedTextCommand = new DelegateCommand(OnToggleNumberShowCopiedText));

        private DelegateCommand _toggleShowBarcodeInOrderReceiptCommand;
        public DelegateCommand ToggleShowBarcodeInOrderReceiptCommand => _toggleShowBarcodeInOrderReceiptCommand ?? (_toggleShowBarcodeInOrderReceiptCommand = new DelegateCommand(OnToggleShowBarcodeInOrderReceipt));

        private DelegateCommand _toggleShowAbbreviateMemberNameCommand;
        public DelegateCommand ToggleShowAbbreviateMemberNameCommand => _toggleShowAbbreviateMemberNameCommand ?? (_toggleShowAbbreviateMemberNameCommand = new DelegateCommand(OnToggleShowAbbreviateMemberName));

        private DelegateCommand _toggleEnableDiscountPerUnitCommand;
        public DelegateCommand ToggleEnableDiscountPerUnitCommand => _toggleEnableDiscountPerUnitCommand ?? (_toggleEnableDiscountPerUnitCommand = new DelegateCommand(OnToggleEnableDiscountPerUnit));

        private DelegateCommand _deletePrinterCommand;
        public DelegateCommand DeletePrinterCommand => _deletePrinterCommand ?? (_deletePrinterCommand = new DelegateCommand(OnDeletePrinter));

        private DelegateCommand _connectCommand;
        public DelegateCommand ConnectCommand => _connectCommand ?? (_connectCommand = new DelegateCommand(OnConnect));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));
         /// <summary>
         /// Kept so OnDialogClosed can remove this exact subscription from the event aggregator.
         /// </summary>
         public SubscriptionToken UpdateTemplatePauseSaleSubscribe { get; set; }
        public event Action<IDialogResult> RequestClose;
        public PrinterSettingsViewModel(IEventAggregator ea, IDialogService dialogService, Services.IShopsRepository repository)
        {
            _ea = ea;
            _dialogService = dialogService;
            _repository = repository;
            // Inactivity handling stays suspended while the dialog is open; OnDialogClosed turns
            // it back on.
            solbeto.Helper.Utility.Instance.isInactivityPolicyTemporarilyDisabled = true;
            // Passing false for keepSubscriberReferenceAlive makes Prism hold only a weak
            // reference to this view model. PublisherThread runs the handler on the thread that
            // publishes the event.
            UpdateTemplatePauseSaleSubscribe = _ea.GetEvent<UpdateTemplatePauseSaleSentEvent>().Subscribe(UpdateTemplatePauseSale, ThreadOption.PublisherThread, false);
            PrinterList = new List<Printer>();
            PrinterTypeList = new ObservableCollection<string>();
            // The font scale list must exist before LoadData looks up SelectedFontScale in it.
            InitialFontSizeScaleData();
        }

        private void InitialFontSizeScaleData()
        {
            var fontScaleList = Utility.Instance.GetFontScaleList();
            FontScaleList = new List<FontScale>(fontScaleList);
        }

        private void UpdateTemplatePauseSale()
        {
            SolveNorettings = Utility.Instance.SolveNorettings;
            // SetProperty raises a notification only when the value differs by Equals. If Utility
            // hands back the same instance, this explicit raise still makes bindings reread its
            // members.
            RaisePropertyChanged("SolveNorettings");
        }

        private void OnClickSpecificCategoryPrinting()
        {
            var dialogParameters = new DialogParameters();
            // The title shows the translated caption followed by " v" and the application version
            // from Utility.
            dialogParameters.Add("Title", "AddCategoryPrinter".Translate() + " v" + Utility.Instance.Version);
            dialogParameters.Add("SubTitle", "SpecifyCategoryForPrinter".Translate());
            // The current category list is handed to the dialog so it opens with those categories
            // already chosen.
            dialogParameters.Add("RestoreSpecificPrintingCategories", SelectedPrinter.SpecificPrintingCatelgoies);
            _dialogService.ShowDialogSafe("SpecificPrintingCategoryView", dialogParameters, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    // On OK, the printer's list is replaced and the bound collection is rebuilt
                    // from it. Nothing is written to the database until OnConnect.
                    SelectedPrinter.SpecificPrintingCatelgoies = r.Parameters.GetValue<List<Category>>("SpecificPrintingCategories");
                    SelectedCategoryObservableList = new ObservableCollection<Category>(SelectedPrinter.SpecificPrintingCatelgoies);
                }
            });
        }

        private void OnToggleEnableReceiptNote()
        {
            isEnableReceiptNote = !isEnableReceiptNote;
        }

        private void OnToggleEnablePauseSale()
        {
            isEnablePauseSale = !isEnablePauseSale;
        }

        private void OnToggleEnableReceiptDelivery()
        {
            isEnableReceiptDelivery = !isEnableReceiptDelivery;
        }

        private void OnToggleEnableNameMultipleLine()
        {
            isEnableNameMultipleLine = !isEnableNameMultipleLine;
        }

        private void OnCustomsFontSizeReceipt()
        {
            // The dialog receives the printer object itself. On OK, its header image size, font
            // sizes and font weight are overwritten here without saving.
            _dialogService.ShowDialogSafe("CustomsFontSizeReceiptView", new DialogParameters()
            {
                {"SelectedPrinter",SelectedPrinter }
            }, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    // The presence of HeaderFontSize decides everything: without it, none of the
                    // seven values are read, even on OK.
                    if (r.Parameters.ContainsKey("HeaderFontSize"))
                    {
                        var headerImageSize = r.Parameters.GetValue<double>("HeaderImageSize");
                        var headerFontSize = r.Parameters.GetValue<double>("HeaderFontSize");
                        var subHeaderFontSize = r.Parameters.GetValue<double>("SubHeaderFontSize");
                        var orderFontSize = r.Parameters.GetValue<double>("OrderFontSize");
                        var summaryFontSize = r.Parameters.GetValue<double>("SummaryFontSize");
                        var footerFontSize = r.Parameters.GetValue<double>("FooterFontSize");
                        var fontWeightScale = r.Parameters.GetValue<string>("FontWeightScale");
                        SelectedPrinter.HeaderImageSize = headerImageSize;
                        SelectedPrinter.FontWeight = fontWeightScale;
                        SelectedPrinter.HeaderFontSize = headerFontSize;
                        SelectedPrinter.SubHeaderFontSize = subHeaderFontSize;
                        SelectedPrinter.OrderFontSize = orderFontSize;
                        SelectedPrinter.SummaryFontSize = summaryFontSize;
                        SelectedPrinter.FooterFontSize = footerFontSize;
                    }
                }
            });
        }

        private void OnToggleEnableOrder()
        {
            isEnableOrder = !isEnableOrder;
        }
        private void OnTogglePrinterDefault()
        {
            isDefault = !isDefault;
        }
        private void OnToggleEnableCashDrawer()
        {
            isEnableCashDrawer= !isEnableCashDrawer;
        }
        private void OnToggleEnableCutPaper()
        {
            isEnableCutPaper= !isEnableCutPaper;
        }



        private void OnToggleEnableBeepSound()
        {
            isEnableBeepSound= !isEnableBeepSound;
        }



        /// <summary>
        /// Presets the print scale and footer white space for a width value under the current type.
        /// Only width 0 is special for thermal types, while non-thermal types tell apart 0, 1 and
        /// anything else.
        /// </summary>
        private void SetDataPrintScale(int value)
        {
            if (SolveNorettings != null)
            {
                //PrinterType { 0 ครัวร้าน 1 เครื่องพิมพ์ทั่วไป 2 เครื่องพิมพ์ Dot Matrix, 3 สั่ง ESC/POS }
                if (SelectedPrinterType == 0 || SelectedPrinterType == 3)
                {
                    // Thermal types 0 and 3: width 0 gives scale "383" with the Thermal58 footer,
                    // and any other width gives "570" with the Thermal80 footer.
                    if (value == 0)
                    {
                        PrintScale = "383";
                        WhiteSpaceFooterReceipt = SolveNorettings.WhiteSpaceFooterReceiptThermal58.ToString();
                    }
                    else
                    {
                        PrintScale = "570";
                        WhiteSpaceFooterReceipt = SolveNorettings.WhiteSpaceFooterReceiptThermal80.ToString();
                    }
                }
                else
                {
                    // Types 1 and 2 (and any other type): width 0 gives "174", 1 gives "239", and
                    // any other value gives "272". All of them share the all-device footer.
                    if (value == 0)
                        PrintScale = "174";
                    else if (value == 1)
                        PrintScale = "239";
                    else
                        PrintScale = "272";
                    WhiteSpaceFooterReceipt = SolveNorettings.WhiteSpaceFooterReceiptAllDevice.ToString();
                }
            }
            // The header is reset to "30" even when SolveNorettings is null.
            WhiteSpaceHeaderReceipt = "30";
        }

        /// <summary>
        /// Finds the stored printer with the same identity as SelectedPrinter. Network printers
        /// match when both IpAddress and Port are equal as strings, so a port of "9100" does not
        /// match "09100". USB printers match on PrinterName. Returns -1 when there is no match.
        /// </summary>
        private int GetIndexPrinterList()
        {
            return PrinterList.FindIndex(item => SelectedPrinter.PrinterInterface != 0 ? item.IpAddress.Equals(SelectedPrinter.IpAddress) && item.Port.Equals(SelectedPrinter.Port) : item.PrinterName.Equals(SelectedPrinter.PrinterName));
        }

        private async void OnConnect()
        {
            // Every database write below shares this one transaction, so a failed step leaves no
            // partial save once it is rolled back.
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                // The IP checks use the interface chosen in the dialog, because
                // SelectedPrinter.PrinterInterface is only overwritten further down.
                if(SelectedPrinterInterface == 1)
                {
                    if (string.IsNullOrWhiteSpace(SelectedPrinter.IpAddress))
                    {
                        ShowAlertDialog("PleaseSpecifyIpAddress".Translate(), "");
                        trans.TryRollback();
                        return;
                    }

                    if (!Utility.Instance.ValidateIPv4(SelectedPrinter.IpAddress))
                    {
                        ShowAlertDialog("InvalidFormatIpAddress".Translate(), "");
                        trans.TryRollback();
                        return;
                    }
                    // Types 1 and 2 print through the Windows print system in OnTestPrinter, and
                    // this check refuses them on a network interface.
                    if (SelectedPrinterType == 1 || SelectedPrinterType == 2)
                    {
                        ShowAlertDialog("ไม่รองรับ รูปแบบประเภทนี้", "");
                        trans.TryRollback();
                        return;
                    }
                }

                // From here the dialog values are copied onto SelectedPrinter. A parse failure in
                // any of the int.Parse calls throws into the catch block, which rolls back and
                // shows the exception message.
                SelectedPrinter.PrinterType = SelectedPrinterType;
                // When an option is off, its copy count is reset to 1, whatever is typed in the
                // box.
                SelectedPrinter.NumberCopyReceipt = SelectedPrinter.isEnableReceipt ? int.Parse(NumberCopyReceipt) : 1;
                SelectedPrinter.NumberCopyReceiptDelivery = SelectedPrinter.isEnableReceiptDelivery ? int.Parse(NumberCopyReceiptDelivery) : 1;
                SelectedPrinter.NumberCopyOrder = SelectedPrinter.isEnableOrder ? int.Parse(NumberCopyOrder) : 1;
                SelectedPrinter.NumberCopyPauseSale = SelectedPrinter.isEnablePauseSale ? int.Parse(NumberCopyPauseSale) : 1;
                SelectedPrinter.PrintPauseSaleType = PrintPauseSaleType;
                SelectedPrinter.PrintPauseSaleFirstPosition = PrintPauseSaleFirstPosition;
                SelectedPrinter.PrinterInterface = SelectedPrinterInterface;
                SelectedPrinter.PrintWidth = SelectedPrintWidth;
                // Repeats the PrintScale setter's routing, so the scale lands in the right field
                // even if PrintScale was never set through its setter.
                if (SelectedPrinterType == 0 || SelectedPrinterType == 3)
                {
                    SelectedPrinter.PrintScaleThermal = PrintScale;
                }
                else
                {
                    SelectedPrinter.PrintScaleAllDevice = PrintScale;
                }
                // A USB printer takes the chosen Windows printer name and always has the beep
                // turned off. A network printer is named after its IP address, which is what
                // GetIndexPrinterList and GetPrinterName rely on.
                if (SelectedPrinterInterface == 0)
                {
                    SelectedPrinter.PrinterName = SelectedPrinterName;
                    SelectedPrinter.isEnableBeepSound = false;
                }
                else
                {
                    SelectedPrinter.PrinterName = SelectedPrinter.IpAddress;
                }

                
                SelectedPrinter.ReceiptSize = ReceiptSize;
                SelectedPrinter.ToppingLayout = ToppingLayout;
                // Reads .value from the selected font scale, so SelectedFontScale must not be null
                // here.
                SelectedPrinter.FontSizeScale = SelectedFontScale.value;
                SelectedPrinter.WhiteSpaceHeaderReceipt = int.Parse(WhiteSpaceHeaderReceipt);
                SelectedPrinter.WhiteSpaceFooterReceipt = int.Parse(WhiteSpaceFooterReceipt);
                SelectedPrinter.isShowBarcodeInOrderReceipt = isShowBarcodeInOrderReceipt;
                SelectedPrinter.isShowAbbreviateMemberName = isShowAbbreviateMemberName; 
                // The restaurant printer limit counts every other stored printer that has
                // pause-sale printing on and receipts off, plus this printer if pause sale is on.
                // For example, with two such printers, the current one enabled and a limit of 2,
                // the count is 3 and the save stops.
                if (Properties.Settings.Default.isActiveRestaurantPackage)
                {
                    int countPrinter = PrinterList.Where(item =>
                    {
                        bool isAddCount = true;
                        if (SelectedPrinter.PrinterInterface == 0)
                        {
                            // The printer being saved is left out of the count by name or IP. Its
                            // own contribution is added separately below, so editing it is not
                            // counted twice.
                            isAddCount = !item.PrinterName.Equals(SelectedPrinter.PrinterName);
                        }
                        else
                        {
                            isAddCount = !item.IpAddress.Equals(SelectedPrinter.IpAddress);
                        }
                        return isAddCount && !item.isEnableReceipt && item.isEnablePauseSale;
                    }).ToList().Count;
                    countPrinter += SelectedPrinter.isEnablePauseSale == true ? 1 : 0;
                    // The limit applies only when SolveNorettings has restaurant mode enabled and
                    // a package balance is known; otherwise any count passes.
                    if (SolveNorettings.isEnableRestaurant && PackageBalance != null && countPrinter > PackageBalance.package_info.limit_restaurant_printer)
                    {
                        // The rollback runs only after this awaited dialog call returns.
                        await Utility.Instance.ShowLimitPackageDialogAsync("กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ เครื่องพิมพ์ครัว", "อัพเกรดแพคเกจ", PRINTER_SETTINGS_DIALOG_HOST, result =>
                        {
                            if (result)
                            {
                                Utility.OpenUrl("https://store.example/core/package");
                            }
                        });
                        trans.TryRollback();
                        return;
                    };
                }

                // When adding, the lookup runs after PrinterName was reassigned above, so a network
                // printer is matched by IP and port, and a USB printer by its final name. When
                // updating, the printer is matched by its id.
                var index = isUpdate ? PrinterList.FindIndex(item => item._id == SelectedPrinter._id) : GetIndexPrinterList();
                if (isUpdate)
                {
                    bool isUpdateAll = false;
                    //ทำการ Update ข้อมูล
                    if (index > -1)
                    {
                        if(PrinterList.Count == 0)
                        {
                            SelectedPrinter.isDefault = true;
                        }
                        else if (SelectedPrinter.isDefault)
                        {
                            isUpdateAll = true;
                            PrinterList.ForEach(printer =>
                            {
                                printer.isDefault = false;
                            });
                        }
                        // The stored entry is replaced in place, so the list keeps its order while
                        // holding the edited object.
                        PrinterList.RemoveAt(index);
                        PrinterList.Insert(index, SelectedPrinter);
                        await SQLiteHelper.Instance.UpdatePrinterList(new List<Printer>() { SelectedPrinter }, trans);
                        if (isUpdateAll)
                        {
                            await SQLiteHelper.Instance.UpdatePrinterList(PrinterList, trans);
                        }

                        // Category links are replaced, not merged: all rows for this printer id
                        // are deleted, then one row is inserted for each selected category.
                        var specificPrintingCategories = SelectedPrinter.SpecificPrintingCatelgoies.Select(category => new SpecificPrintingCategory()
                        {
                            printerId = SelectedPrinter._id,
                            categoryId = category._id
                        }).ToList();
                        await SQLiteHelper.Instance.DeleteSpecificPrintingCategoryByIds(new List<string>() { SelectedPrinter._id }, trans);
                        await SQLiteHelper.Instance.AddSpecificPrintingCategory(specificPrintingCategories, trans);
                    }
                }
                else
                {
                    // When adding, a match means the name, or the IP and port, is already taken,
                    // so the save is refused and rolled back.
                    if (index > -1)
                    {
                        if (SelectedPrinter.PrinterInterface == 0)
                        {
                            ShowAlertDialog("PrinterNameIsExists".Translate(), "");
                        }
                        else
                        {
                            ShowAlertDialog("IpAddressIsExists".Translate(), "");
                        }
                        trans.TryRollback();
                        return;
                    }
                    else
                    {
                        // The first printer ever added always becomes the default. If a later
                        // printer is added as default, the others lose the flag and are saved
                        // before the new printer is inserted.
                        if (PrinterList.Count == 0)
                        {
                            SelectedPrinter.isDefault = true;
                        }
                        else if (SelectedPrinter.isDefault)
                        {
                            PrinterList.ForEach(printer =>
                            {
                                printer.isDefault = false;
                            });
                            await SQLiteHelper.Instance.UpdatePrinterList(PrinterList, trans);
                        }
                        PrinterList.Add(SelectedPrinter);
                    }
                    // Each new printer gets its category rows inserted right after the printer
                    // row, under the same transaction.
                    await SQLiteHelper.Instance.AddPrinter(SelectedPrinter, trans);
                    var specificPrintingCategories = SelectedPrinter.SpecificPrintingCatelgoies.Select(category => new SpecificPrintingCategory()
                    {
                        printerId = SelectedPrinter._id,
                        categoryId = category._id
                    }).ToList();
                    await SQLiteHelper.Instance.AddSpecificPrintingCategory(specificPrintingCategories, trans);
                }
                // MQTTSettingsUpdateEvent is published before the commit, and
                // PrinterSettingsSentEvent only after it.
                _ea.GetEvent<MQTTSettingsUpdateEvent>().Publish();
                trans.Commit();
                _ea.GetEvent<PrinterSettingsSentEvent>().Publish();
                // Short pause before closing the dialog with OK.
                await Task.Delay(500);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            catch (Exception ex)
            {
                trans.TryRollback();
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }

        }

        /// <summary>
        /// The label that identifies a printer: the IP address for any non-USB interface, and the
        /// Windows printer name for USB.
        /// </summary>
        private string GetPrinterName(Printer printer)
        {
            if (printer.PrinterInterface != 0)
            {
                return printer.IpAddress;
            }
            else
            {
                return printer.PrinterName;
            }
        }

        private void OnToggleEnablePricePerUnit()
        {
            isEnablePricePerUnit = !isEnablePricePerUnit;
        }

        private void OnToggleShowProductCode()
        {
            isShowProductCode = !isShowProductCode;
        }

        private void OnToggleShowCopiedText()
        {
            isShowCopiedText = !isShowCopiedText;
        }

        private void OnToggleNumberShowCopiedText()
        {
            isShowNumberCopiedText = !isShowNumberCopiedText;
        }

        private void OnToggleShowBarcodeInOrderReceipt()
        {
            isShowBarcodeInOrderReceipt = !isShowBarcodeInOrderReceipt;
        }

        private void OnToggleShowAbbreviateMemberName()
        {
            isShowAbbreviateMemberName = !isShowAbbreviateMemberName;
        }

        private void OnToggleEnableDiscountPerUnit()
        {
            isEnableDiscountPerUnit = !isEnableDiscountPerUnit;
        }
        private void OnDeletePrinter()
        {
            var printerName = GetPrinterName(SelectedPrinter);
            // Nothing changes until the user confirms; the confirm dialog first closes whatever is
            // open on the host.
            ShowConfirmDeleteDialog("DeletePrinter".Translate(), "AreYourSureYouWantToDeletePrinter".Translate(), "Confirm".Translate(), async (result) =>
            {
                if (result)
                {
                    var trans = SQLiteHelper.Instance.GetDBTransaction();
                    try
                    {
                        // Matching follows GetIndexPrinterList, so a network printer is removed by
                        // IP and port, not by _id.
                        var index = GetIndexPrinterList();
                        if (index > -1)
                        {
                            PrinterList.RemoveAt(index);
                        }
                        else
                        {
                            // When nothing matches but the list holds exactly one printer, the
                            // list is cleared anyway.
                            if (PrinterList.Count == 1)
                            {
                                PrinterList = new List<Printer>();
                            }
                        }
                        // If one printer is left, it becomes the default.
                        if (PrinterList.Count == 1)
                        {
                            PrinterList[0].isDefault = true;
                        }
                        // The whole printer table is deleted and rebuilt from the in-memory list
                        // in one transaction, so the default flags in the list are what end up
                        // stored.
                        await SQLiteHelper.Instance.DeletePrinterAll(trans);
                        await SQLiteHelper.Instance.AddPrinterList(PrinterList.ToList(), trans);
                       
                        _ea.GetEvent<MQTTSettingsUpdateEvent>().Publish();
                        trans.Commit();
                        _ea.GetEvent<PrinterSettingsSentEvent>().Publish();
                        await Task.Delay(500);
                        RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                    }
                    catch (Exception ex)
                    {
                        trans.TryRollback();
                        ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
                    }
                }
            });

        }


        private void OnCancel()
        {
            // Closes with Cancel and saves nothing. Changes already made through write-through
            // setters stay on the SelectedPrinter object.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
        private async void OnSearchPrinterIPAddress()
        {
            try
            {
                // If the port does not parse, TryParse leaves rawPort at 0, so "abc", "" and
                // "70000" all fall back to 9100.
                int.TryParse(SelectedPrinter.Port, out int rawPort);
                if (rawPort <= 0 || rawPort > 65535)
                {
                    rawPort = 9100;
                }

                var scanView = new Views.PrinterScanView
                {
                    DataContext = new PrinterScanViewModel(rawPort)
                };

                // Waits for the scan dialog on the settings host. Only a non-blank string result
                // is taken as the chosen IP; closing without a choice leaves the address as it
                // was.
                var result = await DialogHost.Show(scanView, PRINTER_SETTINGS_DIALOG_HOST);
                if (result is string selectedIp && !string.IsNullOrWhiteSpace(selectedIp))
                {
                    SelectedPrinter.IpAddress = selectedIp;
                    // The IP is set on the printer object, which raises no notification itself, so
                    // the change is announced through SelectedPrinter to refresh the bound fields.
                    RaisePropertyChanged(nameof(SelectedPrinter));
                    Log.Information("[NetworkPrinterScanner] IP selected from network scan: {0}", selectedIp);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OnSearchPrinterIPAddress");
            }
        }
        private async void OnTestPrinter()
        {
             // The interface and name are captured before any await, so the print goes to the
             // target chosen when the command started.
             int printerInterface = SelectedPrinterInterface;
            string printerName = SelectedPrinterName;
            if (!int.TryParse(PrintScale, out int printScale))
            {
                ShowAlertDialog("ระบุสเกลเครื่องพิมพ์", "");
                return;
            }
            string ipAddress = SelectedPrinter.IpAddress;
            // The port must parse even for a USB test, so a USB printer with no port stops here.
            if(!int.TryParse(SelectedPrinter.Port, out int port))
            {
                 ShowAlertDialog("ระบุพอร์ตเครื่องพิมพ์", "");
                return;
            }
           
            // Thermal types render 360 wide at size 19 for width 0, and 720 wide at size 34
            // otherwise. The other types use size 10 or 13 and take the width from the all-device
            // scale. For example, a scale value of 1.5 turns 34 into 51.
            if (SelectedPrinterType == 0 || SelectedPrinterType == 3)
            {
                if (SelectedPrintWidth == 0)
                {
                    ReceiptWidth = 360;
                    ReceiptFontSize = 19;
                }
                else
                {
                    ReceiptWidth = 720;
                    ReceiptFontSize = 34;
                }
            }
            else
            {
                if (SelectedPrintWidth == 0)
                {
                    ReceiptFontSize = 10;
                }
                else
                {
                    ReceiptFontSize = 13;
                }
                // For non-thermal types the receipt width comes from the saved all-device scale,
                // which the PrintScale setter keeps in step with the box.
                if (!int.TryParse(SelectedPrinter.PrintScaleAllDevice, out int val))
                {
                    ShowAlertDialog("ระบุสเกลเครื่องพิมพ์", "");
                    return;
                }
                ReceiptWidth = val;
            }

            ReceiptFontSize = ReceiptFontSize * SelectedFontScale.value;
             try
             {
                 var root = _ReceiptTestTemplateView.FindName("RootReceipt") as DependencyObject;
                 var element = root as FrameworkElement;
                 // The element is captured only after this pause and after a Render-priority
                 // dispatcher call, both coming after ReceiptWidth and ReceiptFontSize have
                 // changed.
                 await Task.Delay(200);
                 if (SelectedPrinterType == 0 || SelectedPrinterType == 3)
                 {
                     // Type 0 is sent with image mode 0 and type 3 with mode 1.
                     var printImageMode = SelectedPrinterType == 0 ? 0 : 1;
                     // Feed before cut is the footer white space in hundreds, rounded up. For
                     // example, "250" gives 3, and an empty footer falls back to 200, which gives
                     // 2.
                     var footerPartHeightValue = !string.IsNullOrWhiteSpace(WhiteSpaceFooterReceipt) ? int.Parse(WhiteSpaceFooterReceipt) : 200;
                     var feedBeforeCut = Math.Ceiling(footerPartHeightValue / 100.0).ToInt();
                     System.Drawing.Bitmap rawImageBitmap = null;
                     try
                     {
                         // Capturing is queued on the dispatcher at Render priority. The resulting
                         // bitmap is disposed in the finally block on every path.
                         rawImageBitmap = await Dispatcher.CurrentDispatcher.InvokeAsync(
                             () => Utility.Instance.CaptureElementToBitmap(element),
                             DispatcherPriority.Render);

                         // USB raster printing runs synchronously on the calling thread. If
                         // neither the USB nor the network condition holds, nothing is printed and
                         // the analytics event is still sent.
                         if (printerInterface == 0 && !string.IsNullOrWhiteSpace(printerName))
                         {
                             RawPrinterHelper.PrinterReceiptUSB(rawImageBitmap, SelectedPrintWidth, printScale, printerName, isEnableCutPaper, 24,
                                 printImageMode, feedBeforeCut);
                         }
                         else if (printerInterface == 1 && !string.IsNullOrWhiteSpace(ipAddress))
                         {
                             // The network send runs on the thread pool with its own copy of the
                             // bitmap, and the using block disposes that copy once the awaited
                             // task finishes.
                             using (var cloned = (System.Drawing.Bitmap)rawImageBitmap.Clone())
                             {
                                 await Task.Run(() => RawPrinterHelper.PrinterReceiptNetwork(
                                     cloned, SelectedPrintWidth, printScale, ipAddress, port,
                                     isEnableCutPaper, isEnableBeepSound, 24,
                                     printImageMode, feedBeforeCut,
                                     5000));
                             }
                         }
                     }
                     finally
                     {
                         rawImageBitmap?.Dispose();
                     }
                 }
                 else
                 {
                     // Types 1 and 2 go through WPF printing: the dispatcher call returns the same
                     // element after queued work at Render priority, before its ActualWidth and
                     // ActualHeight are read.
                     var elementForPrinter = await Dispatcher.CurrentDispatcher.InvokeAsync(() => element, DispatcherPriority.Render);
                     if (printerInterface == 0 && !string.IsNullOrWhiteSpace(printerName))
                     {
                         var printDialog = new PrintDialog();

                         if (SelectedPrinterType == 1 || SelectedPrinterType == 2)
                         {
                             // The page size is the element's rendered width and height, so the
                             // page fits the receipt instead of a paper format.
                             PageMediaSize pageMediaSize = new PageMediaSize(elementForPrinter.ActualWidth, elementForPrinter.ActualHeight);
                             printDialog.PrintTicket.PageMediaSize = pageMediaSize; //Size of receipt
                             PrintQueueCollection printQueues;
                             using (var printServer = new PrintServer())
                             {
                                 printQueues = printServer.GetPrintQueues();

                             }
                             // The queue is matched by exact name among the local print server's
                             // queues; FirstOrDefault gives null when no queue has that name.
                             var printQueue = printQueues.Where(item => item.Name.Equals(printerName)).FirstOrDefault();
                             printDialog.PrintQueue = printQueue;
                             await Task.Delay(300);
                             var fixedDoc = PrinterHelper.GetFixedDocumentForTermal(elementForPrinter, printDialog); //Created document with element of receipt
                             printDialog.PrintDocument(fixedDoc.DocumentPaginator, "OBLAREX Receipt");
                         }

                         // After a Windows print job, the cut is sent separately by printer name,
                         // and only for USB.
                         if (isEnableCutPaper)
                             RawPrinterHelper.CutPageUSB(printerName);
                     }
                 }

                 SendTrackAnlytics("TestPrinter");
             }
             catch(Exception ex)
             {
                 ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
             }

        }

        // Confirm(ยืนยัน/ยกเลิก) ใน DialogHost — ใช้ตัว named DIALOG_HOST ของ PrinterSettings view
        private async void ShowConfirmDialog(string title, string content, string confirmText, Action<bool> callback)
        {
            try
            {
                var view = new CustomConfirmDialogView()
                {
                    DataContext = new CustomConfirmDialogViewModel()
                    {
                        HeaderText = title,
                        ContentText = content,
                        YesTextButton = confirmText,
                        NoTextButton = "Cancel".Translate(),
                    }
                };
                // CloseDialogCommand is executed with no target, so whatever dialog is open is
                // closed before this one is shown.
                DialogHost.CloseDialogCommand.Execute(null, null); // close current
                var result = await DialogHost.Show(view, PRINTER_SETTINGS_DIALOG_HOST);
                // Only a dialog result of boolean true counts as confirmed; closing it any other
                // way gives false. If showing the dialog throws, the callback is never invoked.
                callback.Invoke(result is bool confirmed && confirmed);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Same flow as ShowConfirmDialog, but shows the delete-styled confirm view;
        /// OnDeletePrinter relies on it.
        /// </summary>
        private async void ShowConfirmDeleteDialog(string title, string content, string confirmText, Action<bool> callback)
        {
            try
            {
                var view = new CustomConfirmDeleteDialogView()
                {
                    DataContext = new CustomConfirmDeleteDialogViewModel()
                    {
                        HeaderText = title,
                        ContentText = content,
                        YesTextButton = confirmText,
                        NoTextButton = "Cancel".Translate(),
                    }
                };
                DialogHost.CloseDialogCommand.Execute(null, null); // close current
                var result = await DialogHost.Show(view, PRINTER_SETTINGS_DIALOG_HOST);
                callback.Invoke(result is bool confirmed && confirmed);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Being async void, this returns to the caller at the first await. That is why OnConnect
        /// can show an alert and then roll back and return at once; failures inside the alert are
        /// swallowed.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", PRINTER_SETTINGS_DIALOG_HOST);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private static void SendTrackAnlytics(string eventAction)
        {
            // Every analytics event from this dialog shares one event name and differs only by its
            // EventAction value.
            Analytics.TrackEvent("PrinterSettingsView", new Dictionary<string, string>
            {
                { "EventAction", eventAction }
            });
        }
        private static void SendTrackNavigateAnlytics()
        {
            // Logged once per opening, from OnDialogOpened.
            Analytics.TrackEvent("PrinterSettingsView", new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            });
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
             // Undoes both actions of the constructor, removing the subscription by its token and
             // turning inactivity handling back on.
             _ea.GetEvent<UpdateTemplatePauseSaleSentEvent>().Unsubscribe(UpdateTemplatePauseSaleSubscribe);
            solbeto.Helper.Utility.Instance.isInactivityPolicyTemporarilyDisabled = false;
        }

        private void ShowLoading()
        {
            isLoading = true;
        }
        private void HideLoading()
        {
            isLoading = false;
        }
        /// <summary>
        /// Fills the dialog from the database and the chosen printer. The order of steps matters
        /// because many setters write into SelectedPrinter or overwrite each other's values.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                ShowLoading();
                SolveNorettings = Utility.Instance.SolveNorettings;
                //Preset printer Setting
                PrinterList = await SQLiteHelper.Instance.GetPrinterAllAsync();
                var printerDefault = PrinterList.Where(printer => printer.isDefault).FirstOrDefault();
                if (printerDefault == null)
                {
                    printerDefault = new Printer()
                    {
                        _id = Guid.NewGuid().ToString(),
                    };
                }
                // A new printer therefore always starts as type 0.
                printerDefault.PrinterType = 0;

                // SelectedPrinter must be assigned before the property copies below, because most
                // of their setters write back into it. When adding, any printer passed in is
                // replaced by a fresh one.
                SelectedPrinter = isUpdate ? SelectedPrinter : new Printer()
                {
                    _id = Guid.NewGuid().ToString(),
                };

                // The copy keeps the saved scales, because the type and width setters below
                // overwrite the scale fields on SelectedPrinter through PrintScale and
                // SetDataPrintScale.
                var updatePrinter = Helper.ObjectCopier.Clone(SelectedPrinter);

                isDefault = SelectedPrinter.isDefault;
                isEnableCashDrawer = SelectedPrinter.isEnableCashDrawer;
                isEnableCutPaper = SelectedPrinter.isEnableCutPaper;
                isEnableBeepSound = SelectedPrinter.isEnableBeepSound;
                isEnableReceipt = SelectedPrinter.isEnableReceipt;
                isEnableOrder = SelectedPrinter.isEnableOrder;
                NumberCopyReceipt = SelectedPrinter.NumberCopyReceipt.ToString();
                NumberCopyReceiptDelivery = SelectedPrinter.NumberCopyReceiptDelivery.ToString();
                NumberCopyOrder = SelectedPrinter.NumberCopyOrder.ToString();
                NumberCopyPauseSale = SelectedPrinter.NumberCopyPauseSale.ToString();
                PrintPauseSaleType = SelectedPrinter.PrintPauseSaleType;
                PrintPauseSaleFirstPosition = SelectedPrinter.PrintPauseSaleFirstPosition;
                isEnablePricePerUnit = SelectedPrinter.isEnablePricePerUnit;
                isShowBarcodeInOrderReceipt = SelectedPrinter.isShowBarcodeInOrderReceipt;
                isShowAbbreviateMemberName = SelectedPrinter.isShowAbbreviateMemberName;
                isEnablePrintTableEvent = SelectedPrinter.isEnablePrintTableEvent;
                isShowOrderDivider = SelectedPrinter.isShowOrderDivider;
                isEnableDiscountPerUnit = SelectedPrinter.isEnableDiscountPerUnit;
                isEnableTakeHome = SelectedPrinter.isEnableTakeHome;
                isShowProductCode = SelectedPrinter.isShowProductCode;
                isShowCopiedText = SelectedPrinter.isShowCopiedText;
                isShowNumberCopiedText = SelectedPrinter.isShowNumberCopiedText;
                ReceiptSize = SelectedPrinter.ReceiptSize;
                ToppingLayout = SelectedPrinter.ToppingLayout;
                // FirstOrDefault gives null when the stored FontSizeScale is not in FontScaleList.
                SelectedFontScale = FontScaleList.Where(item => item.value == SelectedPrinter.FontSizeScale).FirstOrDefault();
                isEnableNameMultipleLine = SelectedPrinter.isEnableNameMultipleLine;
                isEnableReceiptDelivery = SelectedPrinter.isEnableReceiptDelivery;
                isEnablePauseSale = SelectedPrinter.isEnablePauseSale;
                isEnableReceiptNote = SelectedPrinter.isEnableReceiptNote;
                isEnableShopName = SelectedPrinter.isEnableShopName;
                isEnableNoteBill = SelectedPrinter.isEnableNoteBill;
                isEnableReceiptNoteRestaurant = SelectedPrinter.isEnableReceiptNoteRestaurant;
                isEnableReceiptShopNameRestaurant = SelectedPrinter.isEnableReceiptShopNameRestaurant;
                //PrinterInterface {0 USB 1 Network}
                SelectedPrinterInterface = SelectedPrinter.PrinterInterface;
                //PrinterType { 0 ครัวร้าน 1 เครื่องพิมพ์ทั่วไป 2 เครื่องพิมพ์ Dot Matrix, 3 สั่ง ESC/POS }
                SelectedPrinterType = isUpdate ? SelectedPrinter.PrinterType : printerDefault.PrinterType;
                SelectedPrintWidth = isUpdate ? SelectedPrinter.PrintWidth : printerDefault.PrintWidth;
                if (isUpdate)
                {
                    // The saved scale is restored from the copy after the type and width setters
                    // have replaced it with presets.
                    PrintScale = updatePrinter.PrinterType == 0 || updatePrinter.PrinterType == 3 ? updatePrinter.PrintScaleThermal : updatePrinter.PrintScaleAllDevice;
                }
                else
                {
                    PrintScale = printerDefault.PrinterType == 0 || updatePrinter.PrinterType == 3 ? printerDefault.PrintScaleThermal : printerDefault.PrintScaleAllDevice;
                }
                // Both white space values are reloaded from the printer after the type and width
                // setters, whose SetDataPrintScale call overwrites them.
                WhiteSpaceHeaderReceipt = SelectedPrinter.WhiteSpaceHeaderReceipt.ToString();
                WhiteSpaceFooterReceipt = SelectedPrinter.WhiteSpaceFooterReceipt.ToString();
                //Data
                List<string> PrinterNameDatas = new List<string>();
                // Lists the printer names installed in Windows through System.Drawing.Printing.
                foreach (string printerName in PrinterSettings.InstalledPrinters)
                {
                    PrinterNameDatas.Add(printerName);
                }
                PrinterNameList = new ObservableCollection<string>(PrinterNameDatas);

                //Default Printer Settings
                if (string.IsNullOrWhiteSpace(SelectedPrinter.PrinterName) && PrinterNameDatas.Count > 0)
                {
                    // A printer with no name is given the first installed printer. A stored name
                    // that is no longer installed is kept as it is, not replaced.
                    SelectedPrinterName = PrinterNameList[0];
                }
                else
                {
                    int index = PrinterNameDatas.FindIndex(item => item.Equals(SelectedPrinter.PrinterName));
                    SelectedPrinterName = index > -1 ? PrinterNameList[index] : SelectedPrinter.PrinterName;
                }

                // A printer with no category list gets a single "all" category, so the save below
                // inserts at least one category row.
                if (SelectedPrinter.SpecificPrintingCatelgoies == null)
                {
                    SelectedPrinter.SpecificPrintingCatelgoies = new List<Category>()
                    {
                        new Category()
                        {
                            _id = "all",
                            name = "All".Translate(),
                            type = "all",
                        }
                    };
                }

                SelectedCategoryObservableList = new ObservableCollection<Category>(SelectedPrinter.SpecificPrintingCatelgoies);

                PackageBalance = Utility.Instance.PackageBalance;

                // Only the shop's tax flags are used here. When the shop cannot be loaded,
                // isTaxExclusive keeps its current value.
                var shop = await _repository.LoadShopAsync(true, true, false);
                if (shop != null)
                    isTaxExclusive = shop.register_vat && !shop.product_tax_inclusive;

                await Task.Delay(500);
                HideLoading();
            }
            catch (Exception ex)
            {
                // The loading flag is cleared before the error alert is shown.
                HideLoading();
                await Task.Delay(300);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");

            try
            {
                // Each parameter is optional. SelectedPrinter and isUpdate must be read before
                // LoadData, which decides from them whether to edit or create.
                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }
                if (parameters.ContainsKey("SelectedPrinter"))
                {
                    SelectedPrinter = parameters.GetValue<Printer>("SelectedPrinter");
                }
                if (parameters.ContainsKey("isUpdate"))
                {
                    isUpdate = parameters.GetValue<bool>("isUpdate");
                }

                // LoadData is async void and not awaited, so its errors are handled by its own
                // catch block, not the one here, and the navigation analytics event is sent before
                // loading finishes.
                LoadData();
                SendTrackNavigateAnlytics();

            }
            catch (Exception ex)
            {
                await Task.Delay(300);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }
    }
}
