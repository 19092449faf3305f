

/*
 * Backs a quick-sale payment dialog. The cashier keys an amount on a numpad that doubles as a
 * four-function calculator, picks a payment tab (cash, transfer or QR, online, card, sell on
 * credit), and the dialog closes with a DialogResult carrying one SegmentDetail, the amount and
 * the order list with the quick-sale product added. OnDialogOpened seeds the state from the
 * caller's parameters, and the property setters chain: DisplayNumber recomputes GrandTotal,
 * SelectedPaymentType re-rounds the amount, and selections refresh SubmitPaymentCommand. A
 * BeamQrPanelViewModel runs a separate QR charge; while it holds a live charge, amount editing is
 * blocked, and leaving the tab, the bank type or the dialog needs a confirmed release. Its Paid
 * event closes the dialog by itself, and OnDialogClosed unhooks the panel and clears the customer
 * display.
 */
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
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
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Threading.Tasks;

using ZXing;

namespace solbeto.ViewModels
{
    public class NumpadForQuickSaleViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name that every confirm and alert dialog here is shown in; the same name is also
        /// handed to the BeamQr panel in the constructor.
        /// </summary>
        private const string NUMPAD_FOR_QUICK_SALE_DIALOG_HOST = "NumpadForQuickSaleDialogHost";

        private readonly IDialogService _dialogService;
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        private readonly CalculateHelper _calculate;
        private bool _isMultiplePay = false;
        private bool _isShowQRCode = false;
        private string _beamMerchantId;
        private int _resultVerify;
        private string _title = "PaymentTypeTitle".Translate() ?? "";
        private bool _isQuickSaleMode = true;
        private string _productNameOptional;
        private string _displayCashNumber = "0";
        private string _displayBankNumber = "0";
        private string _displayOnlineNumber = "0";
        private string _displayCreditNumber = "0";
        private string _displayNumber = "0";
        /// <summary>
        /// True until the first numpad key is pressed. That first key clears the amount the dialog
        /// opened with, so typing replaces the preloaded value instead of appending to it.
        /// </summary>
        private bool isNeverClickNumPad = true;
        private string _valueNumpad = "0";
        private double tempNumber = 0;
        private int _orderProductListCount;
        private List<Product> _orderProductList;
        private Product _selectedProduct;
        private double _totalPaid;
        private bool _isAddMember;
        private int _noteReceiptCount;
        private double _grandTotal;
        private bool _isBank, _isOnline, _isCard, _isSellOnCredit;
        private ObservableCollection<BankAccount> _bankAccountList;
        private BankAccount _selectedBankAccount;
        private ObservableCollection<int> _hourList;
        private int _selectedHour;
        private ObservableCollection<int> _minuteList;
        private int _selectedMinute;
        private int _selectedPaymentType;
        private ExchangeRateData _selectedExchangeRate;
        private double _exchangeRatePaid = 0;
        private string _exchangeRateSymbol;
        private string _exchangeRateImage;
        private string _selectedDate;
        private string _bankType;
        private string _cardType;//Credit or Debit
        private string _memberType;
        private ObservableCollection<CreditCard> _creditCardList;
        private CreditCard _selectedCreditCard;
        private ObservableCollection<Bank> _bankList;
        private ObservableCollection<OnlinePayment> _onlinePaymentList;
        private OnlinePayment _selectedOnlinePayment;
        private Member _selectedMember;
        private Bank _selectedBank;
        private BitmapImage _qrCodePromtPayImage;
        private string _lastFourDigits;
        private string _traceNumber;
        private string _referenceNumber = "";
        private string _transaction = "";
        private string _note = "";
        private bool _isAddMoreView;
        private bool _isEnableAvoidVat;
        private bool _isEnableQRKbank = true;
        /// <summary>
        /// Calculator state used by handleOperator: FirstValue holds the running result,
        /// SecondValue the operand just parsed and Operator the pending operation. OnClearNumpad
        /// resets all three.
        /// </summary>
        private double? _firstValue = null;
        private double? _secondValue = null;
        private string _operator;
        private string _keyCommand;
        private bool _isTaxExclusive;
        private Shop _shopSetting;
        private SolveNorettings _solveNorettings;
        private bool _isLoadingQRCodeKbank;
        private bool _isQRCodeKbankExpire;
        private string _merchantId;
        private string _merchantAccountName;
        private string _qrCodeKbankTimer;
        private BitmapImage _qrCodeKbankImage;
        private DelegateCommand _generateQRCoreKbankCommand;
        private DelegateCommand _registerQRCodeKbankCommand;
        private DelegateCommand _addMemberCommand;
        private DelegateCommand _addNoteReceiptCommand;
        private DelegateCommand _printPromptPayCommand;
        private DelegateCommand _currencyExchangeConverterCommand;
        private DelegateCommand _bankAccountSelectionCommand;
        /// <summary>
        /// Set by the first Paid event so that a repeated notification cannot build and close the
        /// sale twice; it is never cleared, even when building the sale fails.
        /// </summary>
        private bool _beamQrPaidHandled;
        /// <summary>
        /// True while a Beam QR image has been pushed to the customer display;
        /// ClearBeamQrFromCustomerDisplay checks it so its clear messages go out only once per
        /// image.
        /// </summary>
        private bool _beamQrOnDisplay;
        /// <summary>
        /// Set by SafeRequestClose and never cleared, so every later close request that goes
        /// through SafeRequestClose is dropped.
        /// </summary>
        private bool _isClosingDialog;
        #region Properties
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }
        /// <summary>
        /// Re-entry guard for OnSubmitPayment. The cash machine callbacks clear it themselves
        /// before they call OnSubmitPayment.
        /// </summary>
        public bool _isActionPerformed { get; set; }
        public bool isQuickSaleMode { get => _isQuickSaleMode; set => SetProperty(ref _isQuickSaleMode, value); }
        public bool isMultiplePay { get => _isMultiplePay; set => SetProperty(ref _isMultiplePay, value); }
        public bool isShowQRCode { get => _isShowQRCode; set => SetProperty(ref _isShowQRCode, value); }
        /// <summary>
        /// Created once in the constructor; OnDialogClosed detaches its events and disposes it.
        /// </summary>
        public BeamQrPanelViewModel BeamQr { get; private set; }

        /// <summary>
        /// The three derived Beam flags are raised only when the id actually changes. The id stays
        /// null until LoadBeamMerchantIdAsync finishes; after that it holds a trimmed id or an
        /// empty string.
        /// </summary>
        public string BeamMerchantId
        {
            get => _beamMerchantId;
            set
            {
                if (SetProperty(ref _beamMerchantId, value))
                {
                    RaisePropertyChanged(nameof(BeamQrAvailable));
                    RaisePropertyChanged(nameof(BeamQrPromo));
                    RaisePropertyChanged(nameof(BeamQrTabVisible));
                }
            }
        }
        /// <summary>
        /// Worked cases: a null id (not loaded yet) gives Available false and Promo false, so the
        /// tab is hidden; "" or spaces give Available false and Promo true, so the tab is shown; an
        /// id such as "M1" gives Available true and Promo false.
        /// </summary>
        public bool BeamQrAvailable => !string.IsNullOrWhiteSpace(BeamMerchantId);
        public bool BeamQrPromo => BeamMerchantId != null && string.IsNullOrWhiteSpace(BeamMerchantId);
        public bool BeamQrTabVisible => BeamQrAvailable || BeamQrPromo;
        public bool IsShowingConfirmClose { get; set; }
        public int ResultVerify
        {
            get => _resultVerify;
            set => SetProperty(ref _resultVerify, value);
        }
        public string ProductNameOptional
        {
            get => _productNameOptional;
            set => SetProperty(ref _productNameOptional, value);
        }
        public int OrderProductListCount
        {
            get => _orderProductListCount;
            set => SetProperty(ref _orderProductListCount, value);
        }

        public List<Product> OrderProductList
        {
            get => _orderProductList;
            set => SetProperty(ref _orderProductList, value);
        }

        public Product SelectedProduct
        {
            get => _selectedProduct;
            set => SetProperty(ref _selectedProduct, value);
        }

        public double TotalPaid
        {
            get => _totalPaid;
            set => SetProperty(ref _totalPaid, value);
        }
        public string DisplayCashNumber
        {
            get => _displayCashNumber;
            set => SetProperty(ref _displayCashNumber, value);
        }
        public bool isAddMember
        {
            get => _isAddMember;
            set => SetProperty(ref _isAddMember, value);
        }
        public string DisplayBankNumber
        {
            get => _displayBankNumber;
            set => SetProperty(ref _displayBankNumber, value);
        }

        public string DisplayOnlineNumber
        {
            get => _displayOnlineNumber;
            set => SetProperty(ref _displayOnlineNumber, value);
        }

        public int NoteReceiptCount
        {
            get => _noteReceiptCount;
            set => SetProperty(ref _noteReceiptCount, value);
        }
        public string DisplayCreditNumber
        {
            get => _displayCreditNumber;
            set => SetProperty(ref _displayCreditNumber, value);
        }

        /// <summary>
        /// Mirrors the entered text to all four per-tab displays. When the text parses, GrandTotal
        /// is recomputed through ShopHelper using the order rounding rule, the shop setting and
        /// isTaxExclusive. Text that does not parse, such as the message shown after a calculation
        /// that gives no number, leaves GrandTotal at its last value.
        /// </summary>
        public string DisplayNumber
        {
            get => _displayNumber;
            set
            {
                SetProperty(ref _displayNumber, value);

                DisplayCashNumber = _displayNumber;
                DisplayBankNumber = _displayNumber;
                DisplayCreditNumber = _displayNumber;
                DisplayOnlineNumber = _displayNumber;
                if (double.TryParse(value, out double newNumber))
                {
                    (decimal GrandTotal, decimal Discount, decimal PaidByPoint) data = ShopHelper.Instance.GetProductTotalPaid(newNumber.ToDecimal(), SelectedProduct, SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue, ShopSetting, isTaxExclusive);
                    GrandTotal = data.GrandTotal.ToDouble();
                }
            }
        }
        public double GrandTotal
        {
            get => _grandTotal;
            set => SetProperty(ref _grandTotal, value);
        }

        /// <summary>
        /// Raw keyed text. Each change re-checks SubmitPaymentCommand and notifies the BeamQr
        /// panel, which reads the amount through the GrandTotal getter it was given.
        /// </summary>
        public string ValueNumpad
        {
            get => _valueNumpad;
            set
            {
                SetProperty(ref _valueNumpad, value);
                SubmitPaymentCommand.RaiseCanExecuteChanged();
                BeamQr?.NotifyAmountChanged();
            }
        }
        public bool isBank
        {
            get => _isBank;
            set => SetProperty(ref _isBank, value);
        }
        public bool isOnline
        {
            get => _isOnline;
            set => SetProperty(ref _isOnline, value);
        }
        public bool isCard
        {
            get => _isCard;
            set => SetProperty(ref _isCard, value);
        }
        public bool isSellOnCredit
        {
            get => _isSellOnCredit;
            set => SetProperty(ref _isSellOnCredit, value);
        }

        public ObservableCollection<BankAccount> BankAccountList
        {
            get => _bankAccountList;
            set => SetProperty(ref _bankAccountList, value);
        }
        public BankAccount SelectedBankAccount
        {
            get => _selectedBankAccount;
            set
            {
                SetProperty(ref _selectedBankAccount, value);
                SubmitPaymentCommand.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<int> HourList
        {
            get => _hourList;
            set => SetProperty(ref _hourList, value);
        }

        public int SelectedHour
        {
            get => _selectedHour;
            set => SetProperty(ref _selectedHour, value);
        }

        public ObservableCollection<int> MinuteList
        {
            get => _minuteList;
            set => SetProperty(ref _minuteList, value);
        }

        public int SelectedMinute
        {
            get => _selectedMinute;
            set => SetProperty(ref _selectedMinute, value);
        }

        /// <summary>
        /// Tab 0 (cash) shows TotalPaid unrounded. Every other tab first rounds it with the shop's
        /// RoundingRule and regenerates the PromptPay QR for the new amount. Every switch also
        /// clears the per-tab entry fields and resets CardType to Credit and MemberType to 1.
        /// </summary>
        public int SelectedPaymentType
        {
            get => _selectedPaymentType;
            set
            {
                SetProperty(ref _selectedPaymentType, value);
                if (value == 0)
                {
                    tempNumber = 0;
                    ValueNumpad = TotalPaid.ToString();
                    DisplayNumber = TotalPaid.ToString();
                }
                else
                {
                    // This uses the general RoundingRule, not the order rule that the
                    // DisplayNumber setter uses for GrandTotal.
                    double amount = Utility.Instance.AdjustRoundingNumber(TotalPaid, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
                    ValueNumpad = amount.ToString();
                    DisplayNumber = amount.ToString();
                    // This reads SelectedBankAccount, so an account must be chosen before a
                    // non-zero tab is set; OnDialogOpened picks the account before it assigns the
                    // final tab.
                    GeneratePromptPayQRCode();

                    if (value == 1 && BeamQr != null && "QRCodeBeam".Equals(BankType))
                    {
                        BeamQr.AutoGenerateAsync();
                    }
                }

                Transaction = "";
                Note = "";
                CardType = "Credit";
                MemberType = "1";
                LastFourDigits = "";
                TraceNumber = "";
            }
        }
        public ExchangeRateData SelectedExchangeRate
        {
            get => _selectedExchangeRate;
            set => SetProperty(ref _selectedExchangeRate, value);
        }
        public double ExchangeRatePaid
        {
            get => _exchangeRatePaid;
            set => SetProperty(ref _exchangeRatePaid, value);
        }
        public string ExchangeRateSymbol
        {
            get => _exchangeRateSymbol;
            set => SetProperty(ref _exchangeRateSymbol, value);
        }
        public string ExchangeRateImage
        {
            get => _exchangeRateImage;
            set => SetProperty(ref _exchangeRateImage, value);
        }
        public string SelectedDate
        {
            get => _selectedDate;
            set => SetProperty(ref _selectedDate, value);
        }
        public string BankType
        {
            get => _bankType;
            set
            {
                // Switching away from the Beam QR while its charge is live:
                // confirm first, then release the charge and apply the change.
                if (value != null && !value.Equals("QRCodeBeam") && BeamQr != null && BeamQr.HasLiveCharge)
                {
                    // The choice is captured so the callback can re-enter this setter with it. The
                    // release call is not awaited, so the setter returns before the confirmation
                    // is answered.
                    string target = value;
                    ReleaseBeamQrThenAsync(() =>
                    {
                        BankType = target;
                    });
                    // The stored value is unchanged for now: push it back out so
                    // the selection returns to it until the release is confirmed.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        new Action(() => RaisePropertyChanged(nameof(BankType))),
                        System.Windows.Threading.DispatcherPriority.Background);
                    return;
                }

                // Only an actual change to QRCodeBeam collapses the more-options view, and it
                // starts QR generation only when a merchant id is loaded.
                if (SetProperty(ref _bankType, value) && "QRCodeBeam".Equals(value))
                {
                    isAddMoreView = false;
                    if (BeamQrAvailable)
                    {
                        BeamQr.AutoGenerateAsync();
                    }
                }

                // The CanExecute check for tab 1 depends on BankType, so the submit button state
                // is refreshed on every set.
                SubmitPaymentCommand?.RaiseCanExecuteChanged();
            }
        }
        public string CardType
        {
            get => _cardType;
            set => SetProperty(ref _cardType, value);
        }
        public string MemberType
        {
            get => _memberType;
            set => SetProperty(ref _memberType, value);
        }

        public ObservableCollection<CreditCard> CreditCardList
        {
            get => _creditCardList;
            set => SetProperty(ref _creditCardList, value);
        }
        public CreditCard SelectedCreditCard
        {
            get => _selectedCreditCard;
            set => SetProperty(ref _selectedCreditCard, value);
        }
        public ObservableCollection<Bank> BankList
        {
            get => _bankList;
            set => SetProperty(ref _bankList, value);
        }

        public ObservableCollection<OnlinePayment> OnlinePaymentList
        {
            get => _onlinePaymentList;
            set => SetProperty(ref _onlinePaymentList, value);
        }

        public bool isShowMixOnlinePayment => false;

        public OnlinePayment SelectedOnlinePayment
        {
            get => _selectedOnlinePayment;
            set
            {
                SetProperty(ref _selectedOnlinePayment, value);
                SubmitPaymentCommand.RaiseCanExecuteChanged();
            }
        }
        public Member SelectedMember
        {
            get => _selectedMember;
            set => SetProperty(ref _selectedMember, value);
        }

        public Bank SelectedBank
        {
            get => _selectedBank;
            set
            {
                SetProperty(ref _selectedBank, value);
                SubmitPaymentCommand.RaiseCanExecuteChanged();
            }
        }
        public BitmapImage QRCodePromtPayImage
        {
            get => _qrCodePromtPayImage;
            set => SetProperty(ref _qrCodePromtPayImage, value);
        }
        /// <summary>
        /// Not backed by a field: it reads and writes a setting held by ReceiptSnapshotBuilder,
        /// which is why the change notification is raised by hand.
        /// </summary>
        public bool isShowPromptPayQRCodeInReceipt
        {
            get => ReceiptSnapshotBuilder.IsPromptPayQRCodeInReceiptEnabled();
            set
            {
                ReceiptSnapshotBuilder.SetPromptPayQRCodeInReceiptEnabled(value);
                RaisePropertyChanged(nameof(isShowPromptPayQRCodeInReceipt));
            }
        }
        public string LastFourDigits
        {
            get => _lastFourDigits;
            set => SetProperty(ref _lastFourDigits, value);
        }

        public string TraceNumber
        {
            get => _traceNumber;
            set => SetProperty(ref _traceNumber, value);
        }
        public string ReferenceNumber
        {
            get => _referenceNumber;
            set => SetProperty(ref _referenceNumber, value);
        }
        public string Transaction
        {
            get => _transaction;
            set => SetProperty(ref _transaction, value);
        }
        public string Note
        {
            get => _note;
            set => SetProperty(ref _note, value);
        }
        public bool isAddMoreView
        {
            get => _isAddMoreView;
            set => SetProperty(ref _isAddMoreView, value);
        }
        public bool isEnableAvoidVat
        {
            get => _isEnableAvoidVat;
            set => SetProperty(ref _isEnableAvoidVat, value);
        }

        public bool isEnableQRKbank
        {
            get => _isEnableQRKbank;
            set => SetProperty(ref _isEnableQRKbank, value);
        }

        public double? FirstValue
        {
            get => _firstValue;
            set => SetProperty(ref _firstValue, value);
        }

        public double? SecondValue
        {
            get => _secondValue;
            set => SetProperty(ref _secondValue, value);
        }

        public string Operator
        {
            get => _operator;
            set => SetProperty(ref _operator, value);
        }
        /// <summary>
        /// Any value whose last character is whitespace, such as "123 " or text ending in a
        /// newline, calls OnAddProductToCart; a value without trailing whitespace only updates the
        /// property.
        /// </summary>
        public string KeyCommand
        {
            get => _keyCommand;
            set
            {
                SetProperty(ref _keyCommand, value);

                int length = value.Length - 1;
                if (length >= 0)
                {
                    string lastChar = value.Substring(length, 1);
                    if (string.IsNullOrWhiteSpace(lastChar))
                    {
                        OnAddProductToCart();
                    }
                }
            }
        }

        public bool isTaxExclusive
        {
            get => _isTaxExclusive;
            set => SetProperty(ref _isTaxExclusive, value);
        }

        public Shop ShopSetting
        {
            get => _shopSetting;
            set => SetProperty(ref _shopSetting, value);
        }

        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }

        public bool isLoadingQRCodeKbank
        {
            get => _isLoadingQRCodeKbank;
            set => SetProperty(ref _isLoadingQRCodeKbank, value);
        }

        public bool isQRCodeKbankExpire
        {
            get => _isQRCodeKbankExpire;
            set => SetProperty(ref _isQRCodeKbankExpire, value);
        }

        public string MerchantId
        {
            get => _merchantId;
            set => SetProperty(ref _merchantId, value);
        }

        public string MerchantAccountName
        {
            get => _merchantAccountName;
            set => SetProperty(ref _merchantAccountName, value);
        }

        public string QRCodeKbankTimer
        {
            get => _qrCodeKbankTimer;
            set => SetProperty(ref _qrCodeKbankTimer, value);
        }

        public BitmapImage QRCodeKbankImage
        {
            get => _qrCodeKbankImage;
            set => SetProperty(ref _qrCodeKbankImage, value);
        }
        public DelegateCommand GenerateQRCoreKbankCommand => _generateQRCoreKbankCommand ?? (_generateQRCoreKbankCommand = new DelegateCommand(() =>
        {
        }));
        public DelegateCommand RegisterQRCodeKbankCommand => _registerQRCodeKbankCommand ?? (_registerQRCodeKbankCommand = new DelegateCommand(() =>
        {
        }));

        #endregion
        #region Commands
        public DelegateCommand SubNumPadCommand { get; private set; }
        public DelegateCommand AddProductToCartCommand { get; private set; }
        public DelegateCommand ClickPlusCommand { get; private set; }
        public DelegateCommand ClickSubtractCommand { get; private set; }
        public DelegateCommand ClickMultiplyCommand { get; private set; }
        public DelegateCommand ClickDivideCommand { get; private set; }
        public DelegateCommand ClickACCCommand { get; private set; }
        public DelegateCommand SummaryCommand { get; private set; }
        public DelegateCommand SubmitPaymentCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand<string> ClickNumpadCommand { get; private set; }
        public DelegateCommand RemoveNumpadCommand { get; private set; }
        public DelegateCommand ClearNumpadCommand { get; private set; }
        public DelegateCommand OpenCashCounterCommand { get; private set; }
        public DelegateCommand OpenCalendarCommand { get; private set; }
        public DelegateCommand ClearCalendarCommand { get; private set; }
        public DelegateCommand AddMemberCommand => _addMemberCommand ?? (_addMemberCommand = new DelegateCommand(OnAddMemberCommand));
        public DelegateCommand AddNoteReceiptCommand => _addNoteReceiptCommand ?? (_addNoteReceiptCommand = new DelegateCommand(OnAddNoteReceiptCommand));

        public DelegateCommand PrintPromptPayCommand => _printPromptPayCommand ?? (_printPromptPayCommand = new DelegateCommand(OnPrintPromptPayCommand));
        public DelegateCommand CurrencyExchangeConverterCommand => _currencyExchangeConverterCommand ?? (_currencyExchangeConverterCommand = new DelegateCommand(OnCurrencyExchangeConverterCommand));

        public DelegateCommand BankAccountSelectionCommand => _bankAccountSelectionCommand ?? (_bankAccountSelectionCommand = new DelegateCommand(OnBankAccountSelectionCommand));

        public DelegateCommand ToggleViewMoreQRCodeCommand { get; private set; }
        public DelegateCommand LoadedCommand { get; private set; }
        public DelegateCommand<string> SelectedTabsCommand { get; private set; }
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand { get; private set; }

        /// <summary>
        /// Turns off the inactivity policy for the life of the dialog; OnDialogClosed turns it back
        /// on. The BeamQr panel gets a getter for GrandTotal rather than a number, so it reads the
        /// total when it asks for it, not the total at construction.
        /// </summary>
        public NumpadForQuickSaleViewModel(IDialogService dialogService, IEventAggregator ea, IShopsRepository repository)
        {
            _dialogService = dialogService;
            _ea = ea;
            _repository = repository;
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = true;
            BeamQr = new BeamQrPanelViewModel(_repository, () => GrandTotal, NUMPAD_FOR_QUICK_SALE_DIALOG_HOST, _ea, new BeamChargeVerifier(_repository));
            BeamQr.Paid += OnBeamQrPaid;
            BeamQr.QrDisplayChanged += OnBeamQrDisplayChanged;
            _calculate = new CalculateHelper();
            BankAccountList = new ObservableCollection<BankAccount>();
            OnlinePaymentList = new ObservableCollection<OnlinePayment>();
            CreditCardList = new ObservableCollection<CreditCard>();
            AddProductToCartCommand = new DelegateCommand(OnAddProductToCart);
            ClickPlusCommand = new DelegateCommand(OnClickPlus);
            ClickSubtractCommand = new DelegateCommand(OnClickSubtract);
            ClickMultiplyCommand = new DelegateCommand(OnClickMultiply);
            ClickDivideCommand = new DelegateCommand(OnClickDivide);
            ClickACCCommand = new DelegateCommand(OnClickAC);
            SummaryCommand = new DelegateCommand(OnSummary);
            // Wrapped in a lambda so that a button press passes no hookOrderId; OnCanExecute
            // decides when the button is enabled.
            SubmitPaymentCommand = new DelegateCommand(() => OnSubmitPayment(), OnCanExecute);
            CancelCommand = new DelegateCommand(OnCancel);
            ClickNumpadCommand = new DelegateCommand<string>(OnClickNumpad);
            RemoveNumpadCommand = new DelegateCommand(OnRemoveNumpad);
            ClearNumpadCommand = new DelegateCommand(OnClearNumpad);
            OpenCashCounterCommand = new DelegateCommand(OnOpenCashCounter);
            OpenCalendarCommand = new DelegateCommand(OnOpenCalendar);
            ClearCalendarCommand = new DelegateCommand(OnClearCalendar);
            ToggleViewMoreQRCodeCommand = new DelegateCommand(OnToggleViewMoreQRCode);
            KeyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler);
            SelectedTabsCommand = new DelegateCommand<string>(OnSelectedTabs);
            SubNumPadCommand = new DelegateCommand(() => { });
        }

        /// <summary>
        /// Closes this dialog with Ignore and AddMoreInfoType Member. It hands back the current tab
        /// under currentNumpadIndex, the key OnDialogOpened reads to choose its starting tab.
        /// </summary>
        private async void OnAddMemberCommand()
        {
            // A live Beam QR charge must be released first; back out if declined.
            if (!await ReleaseBeamQrIfLiveAsync())
            {
                return;
            }

            DialogParameters param = new DialogParameters();
            param.Add("AddMoreInfoType", "Member");
            param.Add("currentNumpadIndex", SelectedPaymentType);
            RequestClose?.Invoke(new DialogResult(ButtonResult.Ignore, param));
        }
        /// <summary>
        /// Same close-with-Ignore flow as the member command, with AddMoreInfoType Note; it also
        /// first requires a live Beam charge to be released.
        /// </summary>
        private async void OnAddNoteReceiptCommand()
        {
            if (!await ReleaseBeamQrIfLiveAsync())
            {
                return;
            }

            DialogParameters param = new DialogParameters();
            param.Add("AddMoreInfoType", "Note");
            param.Add("currentNumpadIndex", SelectedPaymentType);
            RequestClose?.Invoke(new DialogResult(ButtonResult.Ignore, param));
        }
        /// <summary>
        /// Opens the converter with TotalPaid. On OK it stores the chosen rate and the foreign
        /// amount paid, may replace TotalPaid with NewTotalPaid, and loads the base-currency amount
        /// into the numpad.
        /// </summary>
        private void OnCurrencyExchangeConverterCommand()
        {
            DialogParameters param = new DialogParameters();
            param.Add("TotalPaid", TotalPaid);
            _dialogService.ShowDialogSafe("CurrencyExchangeConverterView", param, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    ExchangeRatePaid = r.Parameters.GetValue<double>("ExchangeRatePaid");
                    SelectedExchangeRate = r.Parameters.GetValue<ExchangeRateData>("SelectedExchangeRate");
                    bool isFull = r.Parameters.GetValue<bool>("isFull");
                    ExchangeRateSymbol = SelectedExchangeRate.symbol;
                    ExchangeRateImage = string.Format("pack://application:,,,/OBLAREX;component/Images/exchange_logo/{0}.png", SelectedExchangeRate.abbreviation);
                    if (r.Parameters.ContainsKey("NewTotalPaid") == true)
                    {
                        TotalPaid = r.Parameters.GetValue<double>("NewTotalPaid");
                    }
                    // With isFull the whole TotalPaid is used, rounded by the shop rule. Otherwise
                    // the foreign amount is converted with the rate's Divide call and rounded the
                    // same way. Both paths end with a two-decimal, away-from-zero round, so 12.345
                    // becomes 12.35.
                    if (isFull)
                    {
                        double amountByRounding = Utility.Instance.AdjustRoundingNumber(TotalPaid, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
                        tempNumber = Math.Round(amountByRounding, 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        decimal amountByConverted = ExchangeRatePaid.Divide(SelectedExchangeRate.rate);
                        decimal amountByRounding = Utility.Instance.AdjustRoundingNumber(amountByConverted, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
                        tempNumber = Math.Round(amountByRounding.ToDouble(), 2, MidpointRounding.AwayFromZero);
                    }
                    ValueNumpad = tempNumber.ToString();
                    DisplayNumber = ValueNumpad;
                }
            });
        }
        /// <summary>
        /// Every operator button, and OnSummary with "=", goes through handleOperator; OnClickAC is
        /// a plain clear.
        /// </summary>
        private void OnClickPlus()
        {
            handleOperator("+");
        }

        private void OnClickSubtract()
        {
            handleOperator("-");
        }

        private void OnClickMultiply()
        {
            handleOperator("*");
        }

        private void OnClickDivide()
        {
            handleOperator("/");
        }

        private void OnClickAC()
        {
            OnClearNumpad();
        }

        private void OnSummary()
        {
            handleOperator("=");
        }

        /// <summary>
        /// Also reached from the KeyCommand setter whenever the command text ends in whitespace.
        /// </summary>
        private async void OnAddProductToCart()
        {
            if (!await ReleaseBeamQrIfLiveAsync())
            {
                return;
            }

            // Closes with OK but builds no payment. The segment is Cart (10) with GrandTotal,
            // and SelectedProduct is not added to the orders, unlike OnSubmitPayment.
            solbeto.Model.SegmentDetail segmentDetail = new SegmentDetail()
            {
                pay_type = (int)PaymentType.Cart,
                price = GrandTotal,
            };

            DialogParameters parameters = new DialogParameters();
            parameters.Add("SegmentDetail", segmentDetail);
            parameters.Add("ProductNameOptional", ProductNameOptional);
            parameters.Add("ValueNumpad", double.Parse(DisplayNumber));
            parameters.Add("orders", OrderProductList);
            Utility.Instance.isTemporaryDisableAnimation = false;

            DialogResult dialogResult = new DialogResult(ButtonResult.OK, parameters);
            RequestClose?.Invoke(dialogResult);
        }
        /// <summary>
        /// Tab indexes arrive from the view as strings and go through int.Parse. Picking the tab
        /// that is already selected never asks anything. Leaving a tab with a live Beam charge
        /// needs a confirmed release; if there is none, the tab stays as it was.
        /// </summary>
        private async void OnSelectedTabs(string index)
        {
            int tabIndex = int.Parse(index);
            if (tabIndex != SelectedPaymentType && BeamQr != null && BeamQr.HasLiveCharge)
            {
                bool released = await ConfirmAndReleaseBeamQrAsync();
                if (!released)
                {
                    return;
                }
            }

            SelectedPaymentType = tabIndex;
        }
        /// <summary>
        /// Every tab requires OrderProductListCount to be 0, so submit is disabled while the cart
        /// holds other items. Tab 1 needs a real bank account (not the -1 placeholder) and a date,
        /// unless Beam QR is selected. Tab 2 needs a real online payment, tab 3 a real bank, tab 4
        /// a member with credit status according to ShopHelper, and any other index just a member.
        /// </summary>
        private bool OnCanExecute()
        {
            switch (SelectedPaymentType)
            {
                case 0:
                    return OrderProductListCount == 0;
                case 1:
                    if ("QRCodeBeam".Equals(BankType))
                    {
                        return OrderProductListCount == 0 && BeamQr != null;
                    }
                    return OrderProductListCount == 0 && SelectedBankAccount != null && !SelectedBankAccount._id.Equals("-1") && !string.IsNullOrWhiteSpace(SelectedDate);
                case 2:
                    return OrderProductListCount == 0 && SelectedOnlinePayment != null && !SelectedOnlinePayment._id.Equals("-1");
                case 3:
                    return OrderProductListCount == 0 && SelectedBank != null && !SelectedBank._id.Equals("-1");
                case 4:
                    return OrderProductListCount == 0 && ShopHelper.Instance.isCreditStatus(SelectedMember);
                default:
                    return OrderProductListCount == 0 && SelectedMember != null;
            }
        }
        /// <summary>
        /// Renders the text as a 200 by 200 QR code with ZXing, encodes it as JPEG in memory and
        /// loads that into a BitmapImage. OnLoad caching makes the bitmap read the whole stream at
        /// EndInit, so the image remains usable after the stream is disposed. Any failure is
        /// swallowed and the previous QRCodePromtPayImage stays.
        /// </summary>
        private void GenerateQRcode(string code)
        {
            try
            {
                System.Drawing.Image img = null;
                BitmapImage bitmap = new BitmapImage();
                using (var memorystream = new System.IO.MemoryStream())
                {
                    ZXing.BarcodeWriter qrWriter = new ZXing.BarcodeWriter
                    {
                        Format = BarcodeFormat.QR_CODE
                    };
                    qrWriter.Options.Height = 200;
                    qrWriter.Options.Width = 200;
                    qrWriter.Options.PureBarcode = true;

                    img = qrWriter.Write(code);

                    img.Save(memorystream, System.Drawing.Imaging.ImageFormat.Jpeg);

                    memorystream.Position = 0;
                    bitmap.BeginInit();
                    bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat; //สำหรับ localFile
                    bitmap.CacheOption = BitmapCacheOption.OnLoad; //สำหรับ localFile
                    bitmap.UriSource = null;
                    bitmap.StreamSource = memorystream;
                    bitmap.EndInit();

                    QRCodePromtPayImage = bitmap;
                }
            }
            catch (Exception)
            {

            }

        }
        private void OnBankAccountSelectionCommand()
        {
            GeneratePromptPayQRCode();
        }
        /// <summary>
        /// With no PromptPay number on the selected account, the QR image is cleared. Otherwise the
        /// dashes are stripped ("12-34" becomes "1234") and the payload is built for the amount in
        /// DisplayBankNumber. A blank payload or an amount that does not parse leaves the old image
        /// in place.
        /// </summary>
        private void GeneratePromptPayQRCode()
        {
            if (string.IsNullOrEmpty(SelectedBankAccount.prompt_pay_number))
            {
                QRCodePromtPayImage = null;
                return;
            }
            double amount = 0;

            if (double.TryParse(DisplayBankNumber, out amount))
            {
                string promtwithformat = SelectedBankAccount.prompt_pay_number.Replace("-", "");
                string QRCodePromtPayFormat = Utility.Instance.GetQRCodePromtpayFormat(promtwithformat, amount);
                if (string.IsNullOrWhiteSpace(QRCodePromtPayFormat))
                {
                    return;
                }
                GenerateQRcode(QRCodePromtPayFormat);
                return;
            }
        }
        /// <summary>
        /// Publishes a PromptPay print request through PrintReceiptSentEvent, with the current QR
        /// image, the amount and BankType. Nothing is sent when DisplayBankNumber does not parse.
        /// </summary>
        private void OnPrintPromptPayCommand()
        {
            double amount = 0;

            if (double.TryParse(DisplayBankNumber, out amount))
            {
                PromptPayData promptPayData = new PromptPayData()
                {
                    promptPayAmt = amount,
                    promptPayBitmap = QRCodePromtPayImage,
                    qrcodeType = BankType
                };
                var printReceipt = new PrintReceipt
                {
                    transaction = null,
                    type = PrintReceiptType.PromptPay,
                    promptPayData = promptPayData
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
            }

        }
        private void OnToggleViewMoreQRCode()
        {
            isAddMoreView = !isAddMoreView;

        }
        #endregion
        /// <summary>
        /// Evaluates immediately, like a basic calculator. Trace: with 12 keyed, pressing + stores
        /// FirstValue 12 and Operator + and empties ValueNumpad. Keying 3 and then = computes 15,
        /// displays it, makes 15 the new FirstValue and empties ValueNumpad again, leaving +
        /// pending. An operator pressed while ValueNumpad is empty only replaces the operator.
        /// </summary>
        private void handleOperator(string operatorValue)
        {
            if (IsBeamQrAmountLocked)
            {
                return;
            }
            // First operand: pressing = here stores the value without setting an operator.
            if (!FirstValue.HasValue)
            {
                if (!operatorValue.Equals("="))
                {
                    Operator = operatorValue;
                }
                FirstValue = double.TryParse(ValueNumpad, out double firstNumber) ? firstNumber : 0;
                ValueNumpad = "";
                return;
            }
            if (double.TryParse(ValueNumpad, out double secondNumber))
            {
                SecondValue = secondNumber;
                double result = CalculateWithOperator();
                // A result of infinity or NaN clears everything and shows a fixed message in place
                // of a number.
                if (double.IsInfinity(result) || double.IsNaN(result))
                {
                    OnClearNumpad();
                    DisplayNumber = "ไม่ใช่ตัวเลข";
                    return;
                }
                // The result also becomes TotalPaid, rounded to two places away from zero, so 10 /
                // 3 gives 3.33.
                TotalPaid = Math.Round(result, 2, MidpointRounding.AwayFromZero);
                ValueNumpad = TotalPaid.ToString();
                DisplayNumber = ValueNumpad;
                FirstValue = TotalPaid;
                ValueNumpad = "";
                SecondValue = null;
            }
            if (!operatorValue.Equals("="))
            {
                Operator = operatorValue;
            }
        }

        /// <summary>
        /// If no operator is set, or the operator is not one of the four listed, the result is 0.
        /// </summary>
        private double CalculateWithOperator()
        {
            switch (Operator)
            {
                case "+":
                    return _calculate.add(FirstValue.Value, SecondValue.Value);
                case "-":
                    return _calculate.subtract(FirstValue.Value, SecondValue.Value);
                case "*":
                    return _calculate.multiply(FirstValue.Value, SecondValue.Value);
                case "/":
                    return _calculate.divide(FirstValue.Value, SecondValue.Value);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Keyboard input drives the numpad only on the cash tab. Operator keys match either the
        /// numpad key or the character the key produces. Escape clears, Back and Delete remove one
        /// character, Return and OemPlus evaluate, and digits and the dot are typed. The checks run
        /// in order, so a key that produces + is handled as plus before the OemPlus check is
        /// reached.
        /// </summary>
        private void KeyDownEventHandler(KeyEventArgs e)
        {
            if (SelectedPaymentType != 0)
            {
                return;
            }
            if (e.Key == Key.Add || InputKey.GetCharFromKey(e.Key).Equals('+'))
            {
                handleOperator("+");
                return;
            }
            if (e.Key == Key.Subtract || InputKey.GetCharFromKey(e.Key).Equals('-'))
            {
                handleOperator("-");
                return;
            }
            if (e.Key == Key.Divide || InputKey.GetCharFromKey(e.Key).Equals('/'))
            {
                handleOperator("/");
                return;
            }
            if (e.Key == Key.Multiply || InputKey.GetCharFromKey(e.Key).Equals('*'))
            {
                handleOperator("*");
                return;
            }
            if (e.Key == Key.Escape)
            {
                OnClearNumpad();
                return;
            }
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                OnRemoveNumpad();
                return;
            }
            if (e.Key == Key.Return || e.Key == Key.OemPlus)
            {
                handleOperator("=");
                return;
            }
            char keyChar = InputKey.GetCharFromKey(e.Key);
            if (keyChar == '.' || (keyChar >= '0' && keyChar <= '9'))
            {
                OnClickNumpad(keyChar.ToString());
            }
        }

        public event Action<IDialogResult> RequestClose;

        // Close exactly once. A callback from an earlier dialog can fire after this
        // dialog has already been closed; a second close on the same modal window
        // throws InvalidOperationException.
        private void SafeRequestClose(IDialogResult dialogResult)
        {
            if (_isClosingDialog)
            {
                return;
            }

            _isClosingDialog = true;
            try
            {
                RequestClose?.Invoke(dialogResult);
            }
            catch (InvalidOperationException closeEx)
            {
                Serilog.Log.Information("SafeRequestClose ignored: " + closeEx.Message);
            }
        }
        /// <summary>
        /// Closing is never vetoed here; a live Beam charge is handled by ShowConfirmCloseDialog
        /// and the release checks.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Undoes the constructor: restores the inactivity policy, detaches and disposes the BeamQr
        /// panel, and clears any Beam QR still shown on the customer display.
        /// </summary>
        public void OnDialogClosed()
        {
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = false;
            if (BeamQr != null)
            {
                BeamQr.Paid -= OnBeamQrPaid;
                BeamQr.QrDisplayChanged -= OnBeamQrDisplayChanged;
                BeamQr.Dispose();
            }
            ClearBeamQrFromCustomerDisplay();
        }

        /// <summary>
        /// Reads each optional parameter in turn, then sets defaults and the starting tab.
        /// LoadBeamMerchantIdAsync is started without being awaited, so BeamMerchantId can arrive
        /// after the dialog is already shown. Any exception is reported in an alert.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            try
            {
                // Turned back off when OnAddProductToCart closes the dialog.
                Utility.Instance.isTemporaryDisableAnimation = true;

                LoadBeamMerchantIdAsync();

                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }
                // Must be assigned before anything sets DisplayNumber or SelectedPaymentType,
                // because both setters read the rounding rules from SolveNorettings.
                SolveNorettings = Utility.Instance.SolveNorettings;
                if (parameters.ContainsKey("ShopSetting"))
                {
                    ShopSetting = parameters.GetValue<Shop>("ShopSetting");
                    isBank = ShopSetting.on_tranfer;
                    isOnline = ShopSetting.on_online_pay;
                    isCard = ShopSetting.on_pay_card;
                }
                if (parameters.ContainsKey("Product"))
                {
                    Product pr = parameters.GetValue<Product>("Product");
                    // The product is stored through ObjectCopier.Clone with its stock set to 1.
                    // Its price is filled in from DisplayNumber only when a payment is submitted.
                    SelectedProduct = ObjectCopier.Clone(pr);
                    SelectedProduct.stock = 1;
                }

                if (parameters.ContainsKey("isTaxExclusive"))
                {
                    isTaxExclusive = parameters.GetValue<bool>("isTaxExclusive");
                }
                if (parameters.ContainsKey("TotalPaid"))
                {
                    TotalPaid = parameters.GetValue<double>("TotalPaid");
                }
                if (parameters.ContainsKey("ValueNumpad"))
                {
                    ValueNumpad = parameters.GetValue<string>("ValueNumpad");
                    DisplayNumber = ValueNumpad;
                }
                if (parameters.ContainsKey("OrderProductList"))
                {
                    List<Product> prds = parameters.GetValue<List<Product>>("OrderProductList");
                    OrderProductList = ObjectCopier.Clone(prds);
                }
                if (parameters.ContainsKey("OrderProductListCount"))
                {
                    OrderProductListCount = parameters.GetValue<int>("OrderProductListCount");
                }
                if (parameters.ContainsKey("SelectedMember"))
                {
                    SelectedMember = parameters.GetValue<Member>("SelectedMember");
                    // isAddMember is true exactly when the parameter holds no member.
                    isAddMember = SelectedMember == null ? true : false;
                }
                NoteReceiptCount = 0;
                if (parameters.ContainsKey("NoteReceiptCount"))
                {
                    NoteReceiptCount = parameters.GetValue<int>("NoteReceiptCount");
                }
                if (parameters.ContainsKey("BankAccountList"))
                {
                    List<BankAccount> bankAccounts = parameters.GetValue<List<BankAccount>>("BankAccountList");
                    if (bankAccounts != null && bankAccounts.Count > 0)
                    {
                        BankAccountList = new ObservableCollection<BankAccount>(bankAccounts);
                    }
                    else
                    {
                        BankAccountList = new ObservableCollection<BankAccount>();
                    }
                }

                if (parameters.ContainsKey("OnlinePaymentList"))
                {
                    List<OnlinePayment> onlinePayments = parameters.GetValue<List<OnlinePayment>>("OnlinePaymentList");
                    if (onlinePayments != null && onlinePayments.Count > 0)
                    {
                        OnlinePaymentList = new ObservableCollection<OnlinePayment>(ObjectCopier.Clone(onlinePayments));
                        // Index 0 is a placeholder with _id -1, which OnCanExecute refuses, so the
                        // cashier must make a real choice. BankList below gets the same
                        // placeholder, even when the incoming list is empty.
                        OnlinePaymentList.Insert(0, new OnlinePayment() { _id = "-1", th_name = "เลือกประเภทจ่ายออนไลน์", name = "Other" });
                    }
                    else
                    {
                        OnlinePaymentList = new ObservableCollection<OnlinePayment>();
                        OnlinePaymentList.Insert(0, new OnlinePayment() { _id = "-1", th_name = "เลือกประเภทจ่ายออนไลน์", name = "Other" });
                    }
                }
                if (parameters.ContainsKey("CreditCardList"))
                {
                    List<CreditCard> creditCards = parameters.GetValue<List<CreditCard>>("CreditCardList");
                    if (creditCards != null && creditCards.Count > 0)
                    {
                        CreditCardList = new ObservableCollection<CreditCard>(creditCards);
                    }
                    else
                    {
                        CreditCardList = new ObservableCollection<CreditCard>();
                    }
                }
                if (parameters.ContainsKey("BankList"))
                {
                    List<Bank> banks = parameters.GetValue<List<Bank>>("BankList");
                    if (banks != null && banks.Count > 0)
                    {
                        BankList = new ObservableCollection<Bank>(ObjectCopier.Clone(banks));
                    }
                    else
                    {
                        BankList = new ObservableCollection<Bank>();
                    }
                    BankList.Insert(0, new Bank() { _id = "-1", name_th = "เลือกธนาคาร", abbreviation = "default" });
                }

                if (parameters.ContainsKey("isSellOnCredit"))
                {
                    isSellOnCredit = parameters.GetValue<bool>("isSellOnCredit");
                }

                // Setting tab 0 here copies TotalPaid into the numpad and display, replacing any
                // ValueNumpad passed in, before the account lists are settled. The real starting
                // tab is applied further down.
                SelectedPaymentType = 0;
                HourList = new ObservableCollection<int>(Enumerable.Range(0, 24).ToList());
                MinuteList = new ObservableCollection<int>(Enumerable.Range(0, 61).ToList());
                SelectedDate = Utility.Instance.GetDateTimeCurrent();
                SelectedHour = int.Parse(DateTime.Now.ToString("HH"));
                SelectedMinute = int.Parse(DateTime.Now.ToString("mm"));
                SelectedBankAccount = null;
                if (BankAccountList.Count > 0)
                {

                    // Prefers the account flagged is_default, otherwise the first one. With no
                    // accounts, a -1 placeholder is added so the picker is never empty while
                    // submit stays disabled.
                    BankAccount bank = BankAccountList.Where(item => item.is_default).FirstOrDefault();
                    if (bank != null)
                    {
                        SelectedBankAccount = bank;
                    }
                    else
                    {
                        SelectedBankAccount = BankAccountList[0];
                    }

                }
                else
                {
                    List<BankAccount> bankAccounts = new List<BankAccount>();
                    bankAccounts.Add(new BankAccount() { _id = "-1", bank_id = new Bank() { name_en = "คุณยังไม่ได้เพิ่มบัญชีธนาคาร", name_th = "คุณยังไม่ได้เพิ่มบัญชีธนาคาร" } });
                    BankAccountList = new ObservableCollection<BankAccount>(bankAccounts);
                    SelectedBankAccount = BankAccountList[0];
                }

                if (OnlinePaymentList.Count > 0)
                {
                    SelectedOnlinePayment = OnlinePaymentList[0];
                }

                if (CreditCardList.Count > 0)
                {
                    // Preselects the card type with this fixed id when it is present; otherwise
                    // SelectedCreditCard is left unchanged.
                    int i = CreditCardList.ToList().FindIndex(credit => credit._id.Equals("5bee990096726e4be0b9a13e"));
                    if (i > -1)
                    {
                        SelectedCreditCard = CreditCardList[i];
                    }
                }

                if (BankList != null && BankList.Count > 0)
                {
                    SelectedBank = BankList[0];
                }
                // Set before the final tab so that tab 1 opens on Transfer. This goes through the
                // BankType setter, which only prompts when a Beam charge is live.
                BankType = "Transfer";
                CardType = "Credit";
                LastFourDigits = "";
                TraceNumber = "";
                MemberType = "1";
                tempNumber = 0;
                // Assigned last, because a non-zero tab regenerates the PromptPay QR from
                // SelectedBankAccount.
                SelectedPaymentType = parameters.ContainsKey("currentNumpadIndex") ? parameters.GetValue<int>("currentNumpadIndex") : 0;
                isAddMoreView = false;
                ExchangeRateImage = "pack://application:,,,/OBLAREX;component/Images/ic_exchange_rate.png";
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // Waits 300 ms before showing the alert.
                await Task.Delay(300);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }
        /// <summary>
        /// Mirrors the Beam QR to the customer LCD when it is running. When raw QR data is present,
        /// it sends a close-dialog activity followed by the code and amount as
        /// SOLVENORhowPromptPay. Errors are only logged, so a display failure does not disturb the
        /// panel.
        /// </summary>
        private void OnBeamQrDisplayChanged(string rawData, BitmapImage image, double amount)
        {
            try
            {
                // No image: the QR has left the screen, hand the display back.
                if (image == null)
                {
                    ClearBeamQrFromCustomerDisplay();
                    return;
                }

                _beamQrOnDisplay = true;
                if (Utility.Instance.isCustomerDisplayLCDStarted == true)
                {
                    // The creation time is worked back from the countdown: with 540 seconds
                    // remaining, it is now minus 60 seconds.
                    PromptPayData promptPayData = new PromptPayData()
                    {
                        promptPayAmt = amount,
                        promptPayBitmap = image,
                        qrcodeType = "QRCodeBeam",
                        qrcodeCreateAt = DateTime.Now.AddSeconds(-(600 - BeamQr.SecondsRemaining)),
                        kbankAccountName = BeamQr.VerifiedMerchantId
                    };
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(new PrintReceipt
                    {
                        transaction = null,
                        type = PrintReceiptType.ShowPromptPayInCustomerDisplay,
                        promptPayData = promptPayData
                    });
                }
                if (!string.IsNullOrWhiteSpace(rawData))
                {
                    PublishSOLVENORhowCloseDialogActivity();
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(new PrintReceipt
                    {
                        transaction = null,
                        type = PrintReceiptType.SOLVENORhowPromptPay,
                        solveNorhowPromptPay = new SOLVENORhowPromptPay
                        {
                            code = rawData,
                            amount = amount
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Acts only when a QR was marked as on display, so repeated calls, including the one from
        /// OnDialogClosed, send nothing extra. The LCD gets an empty PromptPayData, and the
        /// close-dialog activity is sent whether or not the LCD is running.
        /// </summary>
        private void ClearBeamQrFromCustomerDisplay()
        {
            if (!_beamQrOnDisplay)
            {
                return;
            }
            _beamQrOnDisplay = false;

            if (Utility.Instance.isCustomerDisplayLCDStarted == true)
            {
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(new PrintReceipt
                {
                    transaction = null,
                    type = PrintReceiptType.ShowPromptPayInCustomerDisplay,
                    promptPayData = new PromptPayData() { promptPayAmt = 0, promptPayBitmap = null, qrcodeType = null }
                });
            }
            PublishSOLVENORhowCloseDialogActivity();
        }

        /// <summary>
        /// Sends a version-1 interactive closeDialog activity through
        /// SOLVENORhowCloseDialogSentEvent, both before a new QR is sent and when one is cleared.
        /// </summary>
        private void PublishSOLVENORhowCloseDialogActivity()
        {
            _ea.GetEvent<SOLVENORhowCloseDialogSentEvent>().Publish(new SolveNorhowActivityCloseDialog
            {
                version = 1,
                interactive = true,
                activity = "closeDialog"
            });
        }

        // True while a Beam QR charge is live; the amount cannot be edited then.
        private bool IsBeamQrAmountLocked => BeamQr != null && BeamQr.HasLiveCharge;

        /// <summary>
        /// Builds a BeamQR segment with the charge id as reference and the charged amount as price,
        /// adds the product priced from DisplayNumber to the orders, and closes through
        /// SafeRequestClose. If building fails, the charge is still paid, so the alert shows the
        /// charge id and the amount formatted with N2, e.g. 1234.5 as 1,234.50 under an en-US
        /// culture.
        /// </summary>
        private void OnBeamQrPaid(string chargeId, double chargedAmount)
        {
            if (_beamQrPaidHandled)
            {
                return;
            }
            _beamQrPaidHandled = true;

            Log.Information($"QR Beam Submit PAID => chargeId: {chargeId}, amount: {chargedAmount}, merchant: {BeamMerchantId}");
            try
            {
                DialogParameters param = new DialogParameters();
                SegmentDetail segmentDetail = new SegmentDetail()
                {
                    pay_type = (int)PaymentType.BeamQR,
                    price = chargedAmount,
                    timestamp = Utility.Instance.GetDateTimeCurrent(),
                    reference_number = chargeId,
                    merchant_id = BeamMerchantId,
                    member = SelectedMember,
                    member_type = int.Parse(MemberType),
                    selected_exchange_rate = SelectedExchangeRate,
                    new_total_paid = TotalPaid
                };
                param.Add("SegmentDetail", segmentDetail);
                param.Add("ValueNumpad", double.Parse(DisplayNumber));
                param.Add("ProductNameOptional", ProductNameOptional);
                SelectedProduct.price = double.Parse(DisplayNumber);
                SelectedProduct.special_price = double.Parse(DisplayNumber);
                OrderProductList.Add(SelectedProduct);
                param.Add("orders", OrderProductList);
                SafeRequestClose(new DialogResult(ButtonResult.OK, param));
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"QR Beam PAID but the sale could not be built => chargeId: {chargeId}, amount: {chargedAmount}");
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), $"{ex.Message}\n\nBeam charge: {chargeId} ({chargedAmount:N2})");
            }
        }

        /// <summary>
        /// When it finishes, BeamMerchantId is never null: it holds the trimmed beam_mid, or an
        /// empty string for a missing response, a missing field or any error, which makes
        /// BeamQrPromo true.
        /// </summary>
        private async Task LoadBeamMerchantIdAsync()
        {
            try
            {
                InfoResponse<PaymentGatewaySetting> response = await _repository.LoadPaymentGateWaySettingAsync("BEAM", true, false);
                BeamMerchantId = response?.data?.beam_mid?.Trim() ?? "";
            }
            catch (Exception ex)
            {
                Log.Information($"QR Beam merchant id not loaded => {ex.Message}");
                BeamMerchantId = "";
            }
        }

        // Ask for confirmation, then release the live charge. False means the
        // cashier backed out or the charge could not be released.
        private async Task<bool> ConfirmAndReleaseBeamQrAsync()
        {
            // The TaskCompletionSource turns the confirm callback into an awaitable answer;
            // TrySetResult keeps a second callback from throwing.
            TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>();
            await Utility.Instance.ShowConfirmDialogAsync(
                "เปลี่ยนช่องทางชำระเงิน", "BeamQrConfirmCancel".Translate(), "Confirm".Translate(), "Cancel".Translate(),
                NUMPAD_FOR_QUICK_SALE_DIALOG_HOST,
                result => answer.TrySetResult(result));

            if (!await answer.Task)
            {
                return false;
            }

            // Only a Closed outcome counts as released. Every other outcome, including
            // CouldNotAsk, keeps the charge and returns false.
            BeamQrAbandonResult outcome = await BeamQr.AbandonAsync();
            if (outcome == BeamQrAbandonResult.Closed)
            {
                return true;
            }
            if (outcome == BeamQrAbandonResult.CouldNotAsk)
            {
                // The server did not answer: say so instead of pretending the charge was released.
                await BeamQr.ShowNetworkErrorAsync();
            }
            return false;
        }

        /// <summary>
        /// Returns true at once when there is no live charge. Otherwise the cashier must confirm
        /// and the release must succeed.
        /// </summary>
        private async Task<bool> ReleaseBeamQrIfLiveAsync()
        {
            if (BeamQr == null || !BeamQr.HasLiveCharge)
            {
                return true;
            }
            return await ConfirmAndReleaseBeamQrAsync();
        }

        // Runs the change only once the release has been confirmed.
        private async Task ReleaseBeamQrThenAsync(Action next)
        {
            // Errors are logged here because the BankType setter starts this method without
            // awaiting it.
            try
            {
                if (await ConfirmAndReleaseBeamQrAsync())
                {
                    next();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Acts only for the QRCodeBeam type. On confirm it abandons the charge and closes with
        /// Cancel only when the outcome is Closed; after a declined confirm or any other outcome,
        /// the dialog stays open.
        /// </summary>
        public void ShowConfirmCloseDialog(string type)
        {
            if (!"QRCodeBeam".Equals(type))
            {
                return;
            }

            Utility.Instance.ShowConfirmDialog(
                "ConfirmCloseWindowTitle".Translate(),
                "BeamQrConfirmCancel".Translate(),
                "Confirm".Translate(),
                "Cancel".Translate(),
                NUMPAD_FOR_QUICK_SALE_DIALOG_HOST,
                async result =>
                {
                    IsShowingConfirmClose = false;
                    if (!result)
                    {
                        return;
                    }

                    try
                    {
                        BeamQrAbandonResult outcome = await BeamQr.AbandonAsync();
                        if (outcome == BeamQrAbandonResult.Closed)
                        {
                            SafeRequestClose(new DialogResult(ButtonResult.Cancel));
                        }
                        else if (outcome == BeamQrAbandonResult.CouldNotAsk)
                        {
                            // Keep it open and say why.
                            await BeamQr.ShowNetworkErrorAsync();
                        }
                    }
                    catch (InvalidOperationException closeEx)
                    {
                        // This modal dialog could not be closed twice.
                        Log.Information("ShowConfirmCloseDialog QRBeam callback ignored (window closing): " + closeEx.Message);
                    }
                });
        }
        /// <summary>
        /// Goes through SafeRequestClose, so it does nothing once a close has already happened.
        /// </summary>
        private void OnCancel()
        {
            SafeRequestClose(new DialogResult(ButtonResult.Cancel));
        }
        /// <summary>
        /// Ignored while a Beam charge is live. A digit is accepted while ValueNumpad has at most 9
        /// characters and fewer than two decimals, and it replaces a lone 0 or 0.00: "0" then 5
        /// gives "5", "12.3" then 4 gives "12.34", and a further 5 is dropped. A dot is added only
        /// once. Every key also sets TotalPaid to the parsed value.
        /// </summary>
        private void OnClickNumpad(string keyContent)
        {
            if (string.IsNullOrWhiteSpace(keyContent))
            {
                return;
            }
            if (IsBeamQrAmountLocked)
            {
                return;
            }

            if (isNeverClickNumPad)
            {
                isNeverClickNumPad = false;
                OnClearNumpad();
            }
            tempNumber = 0;
            if (ValueNumpad.Length <= 9 )
            {
                    if (!keyContent.Equals("."))
                    {
                        if (ValueNumpad.Equals("0") || ValueNumpad.Equals("0.00"))
                        {
                            ValueNumpad = keyContent;
                        }
                        else if (CheckLengthDecimalLessTwoDigit())
                        {
                            ValueNumpad += keyContent;
                        }
                    }
                    else
                    {
                        if (!ValueNumpad.Contains("."))
                        {
                            ValueNumpad += ".";
                        }
                    }
            }
            DisplayNumber = ValueNumpad;
            if (double.TryParse(DisplayNumber, out double number))
            {
                TotalPaid = number;
            }
        }

        /// <summary>
        /// Ignored while a Beam charge is live. With two decimals, the last character is simply
        /// cut: "12.34" becomes "12.3". Otherwise the shortened text is parsed back: "12.3" becomes
        /// "12." and then shows "12", and "5" becomes empty and falls back to "0". Blank input is
        /// first treated as "0".
        /// </summary>
        private void OnRemoveNumpad()
        {
            if (IsBeamQrAmountLocked)
            {
                return;
            }
            tempNumber = 0;
            if (!CheckLengthDecimalLessTwoDigit())
            {
                if (string.IsNullOrWhiteSpace(ValueNumpad))
                {
                    ValueNumpad = "0";
                }
                ValueNumpad = ValueNumpad.Remove(ValueNumpad.Length - 1);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(ValueNumpad))
                {
                    ValueNumpad = "0";
                }
                string tmpValue = ValueNumpad.Remove(ValueNumpad.Length - 1);
                if (double.TryParse(tmpValue, out double number))
                {
                    ValueNumpad = number.ToString();
                }
                else
                {
                    ValueNumpad = "0";
                }
            }
            DisplayNumber = ValueNumpad;
        }

        /// <summary>
        /// Blocked while the cart holds other orders. A full-payment cash machine gets GrandTotal
        /// as NetTotal. On OK, the amount it took in, if above 0, becomes GrandTotal and the sale
        /// is submitted with the machine's order id; any other result cancels the whole dialog.
        /// </summary>
        private void OnOpenCashCounter()
        {
            if (OrderProductListCount > 0)
            {
                ShowAlertDialog("PleaseAddOrderToCart".Translate(), "");
                return;
            }
            CashMachineConfiguration configuration = Utility.Instance.GetCashMachineConfiguration();
            if (configuration != null && Utility.Instance.IsCashMachineFullPaymentVendor(configuration.vendor_id))
            {
                DialogParameters parameters = new DialogParameters();
                parameters.Add("NetTotal", GrandTotal);
                parameters.Add("dbname", ShopSetting.dbname);
                _dialogService.ShowDialogSafe("CashMachineView", parameters, (r) =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        string orderId = r.Parameters.GetValue<string>("order_id");
                        double cashIn = r.Parameters.GetValue<double>("cashin");
                        if (cashIn > 0)
                        {
                            GrandTotal = cashIn;
                        }
                        // Cleared so the re-entry guard in OnSubmitPayment lets this call through.
                        _isActionPerformed = false;
                        // A non-null hookOrderId skips the machine-only redirect in
                        // OnSubmitPayment, so this call does not loop back here; the id is also
                        // written into the cash note.
                        OnSubmitPayment(orderId);
                    }
                    else
                    {
                        OnCancel();
                    }
                });
                return;
            }
            // The counting-dialog path needs a non-zero total, which becomes the minimum the
            // dialog accepts. On OK, the counted TotalValue replaces GrandTotal and the sale is
            // submitted with a fixed hook text; any other result cancels the dialog.
            if (GrandTotal == 0)
            {
                ShowAlertDialog("PleaseEnterValue".Translate(), "");
                return;
            }
            DialogParameters param = new DialogParameters { { "title", "CashCountingMachine".Translate() ?? "" } };
            param.Add("ShowGetTotalButton", true);
            param.Add("MinimumPaymentAmount", GrandTotal);
            _dialogService.ShowDialogSafe("CashCountDialogView", param, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    GrandTotal = r.Parameters.GetValue<double>("TotalValue");
                    _isActionPerformed = false;
                    OnSubmitPayment("cash counting machine");
                }
                else
                {
                    OnCancel();
                }
            });
        }

        /// <summary>
        /// Resets the calculator state, the numpad text and TotalPaid to 0; the DisplayNumber
        /// setter then recomputes GrandTotal from 0. Does nothing while a Beam charge is live.
        /// </summary>
        private void OnClearNumpad()
        {
            if (IsBeamQrAmountLocked)
            {
                return;
            }
            FirstValue = null;
            SecondValue = null;
            tempNumber = 0;
            ValueNumpad = "0";
            DisplayNumber = ValueNumpad;
            TotalPaid = 0;
        }

        /// <summary>
        /// Opens the calendar on SelectedDate, or on the current date when it is blank. On OK, the
        /// picked date is formatted back and submit is re-checked, since tab 1 needs a date. A date
        /// string that Convert.ToDateTime cannot parse ends in an alert.
        /// </summary>
        private void OnOpenCalendar()
        {
            try
            {
                string defaultDate = !string.IsNullOrWhiteSpace(SelectedDate) ? SelectedDate : Utility.Instance.GetDateTimeCurrent();
                DateTime currentDate = Convert.ToDateTime(defaultDate);
                DialogParameters parameters = new DialogParameters
                {
                    { "CurrentDate", currentDate },
                };
                _dialogService.ShowDialogSafe("CalendarView", parameters, (r) =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        DateTime date = r.Parameters.GetValue<DateTime>("CurrentDate");
                        SelectedDate = Utility.Instance.GetDateTimeCurrent(date);
                        SubmitPaymentCommand.RaiseCanExecuteChanged();
                    }
                });
            }
            catch (Exception ex)
            {
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }

        }
        /// <summary>
        /// A blank date disables submit on the Transfer and PromptPay QR options of tab 1.
        /// </summary>
        private void OnClearCalendar()
        {
            SelectedDate = "";
            SubmitPaymentCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// True when at most one decimal digit is present: "", "12" and "12.3" give true, "12.34"
        /// gives false. Used to cap input at two decimals and to choose how a character is removed.
        /// </summary>
        private bool CheckLengthDecimalLessTwoDigit()
        {
            if (string.IsNullOrWhiteSpace(ValueNumpad))
            {
                return true;
            }
            List<string> parts = ValueNumpad.Split('.').ToList();
            return parts.Count <= 1 || parts[1].Length < 2;
        }

        /// <summary>
        /// async void with every error swallowed, so callers neither wait for the alert nor see it
        /// fail.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", NUMPAD_FOR_QUICK_SALE_DIALOG_HOST);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Both tracking methods send an event named after NumpadForQuickSaleView with a single
        /// EventAction entry.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent($"{nameof(NumpadForQuickSaleView)}", new Dictionary<string, string>
            {
                { "EventAction", eventAction }
            });
        }
        private static void SendTrackNavigateAnlytics()
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent($"{nameof(NumpadForQuickSaleView)}", new Dictionary<string, string>
            {
                { "EventAction",  "Navigate" }
            });
        }
        /// <summary>
        /// Guarded by _isActionPerformed against a second press while a submit is running; the
        /// finally block clears the flag on every path, including the early Beam and cash-machine
        /// returns. Each tab builds one SegmentDetail priced at GrandTotal; then the product is
        /// priced from DisplayNumber, added to the orders, and the dialog closes with OK. Failures
        /// show an alert and keep the dialog open.
        /// </summary>
        private void OnSubmitPayment(string hookOrderId = null)
        {
            if (_isActionPerformed)
            {
                return;
            }
            _isActionPerformed = true;
            try
            {
                // The Beam QR tab settles through the panel's status check; the
                // dialog closes once the charge is reported paid.
                if (SelectedPaymentType == 1 && "QRCodeBeam".Equals(BankType))
                {
                    if (!BeamQrAvailable)
                    {
                        return;
                    }
                    // Not awaited: this only asks the panel to check the charge. A paid result
                    // arrives through OnBeamQrPaid, which closes the dialog.
                    BeamQr.CheckStatusAsync();
                    return;
                }

                DialogParameters param = new DialogParameters();
                string paymentTypeAnalytics = "";
                switch (SelectedPaymentType)
                {
                    // CASH
                    case 0:
                        // Only a direct cash submit is sent to the cash machine when the shop
                        // allows machine payment only; calls from the machine callbacks carry a
                        // hook id.
                        if (hookOrderId == null)
                        {
                            CashMachineConfiguration configuration = Utility.Instance.GetCashMachineConfiguration();
                            if (configuration != null && configuration.pay_with_machine_only)
                            {
                                OnOpenCashCounter();
                                return;
                            }
                        }
                        paymentTypeAnalytics = "Cash";
                        SegmentDetail cashDetail = new SegmentDetail()
                        {
                            pay_type = (int)PaymentType.Cash,
                            price = GrandTotal,
                            member = SelectedMember,
                            member_type = int.Parse(MemberType),
                            selected_exchange_rate = SelectedExchangeRate,
                            new_total_paid = TotalPaid,
                            note = hookOrderId == null ? null : "(HookId: " + hookOrderId + ")"
                        };
                        param.Add("SegmentDetail", cashDetail);
                        break;
                    // TRANSFER or QR CODE
                    case 1:
                        if (BankType.Equals("Transfer"))
                        {
                            paymentTypeAnalytics = "Transfer";
                            // Timestamp trace: the date part of SelectedDate, plus SelectedHour
                            // minus 7 hours, plus SelectedMinute. Hour 9 and minute 15 give 02:15
                            // the same day; hour 3 and minute 15 give 20:15 the previous day. The
                            // result is written in an en-US format that ends in a literal Z.
                            DateTime dtTransferDate = DateTime.Parse(SelectedDate);
                            string transferDate = dtTransferDate.ToString("yyyy-MM-dd");
                            dtTransferDate = DateTime.Parse(transferDate);
                            dtTransferDate = dtTransferDate.AddHours(SelectedHour - 7);
                            dtTransferDate = dtTransferDate.AddMinutes(SelectedMinute);
                            string transferDateTIme = dtTransferDate.ToString(@"yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                            BankDetail bankTransferDetail = new BankDetail()
                            {
                                _id = SelectedBankAccount._id,
                                account_number = SelectedBankAccount.account_number,
                                bank_id = SelectedBankAccount.bank_id
                            };
                            SegmentDetail transferDetail = new SegmentDetail()
                            {
                                pay_type = (int)PaymentType.Transfer,
                                price = GrandTotal,
                                timestamp = transferDateTIme,
                                reference_number = Transaction,
                                note = Note,
                                bank_id = SelectedBankAccount._id,
                                bank_detail = bankTransferDetail,
                                member = SelectedMember,
                                member_type = int.Parse(MemberType),
                                selected_exchange_rate = SelectedExchangeRate,
                                new_total_paid = TotalPaid
                            };
                            param.Add("SegmentDetail", transferDetail);
                        }
                        else
                        {
                            paymentTypeAnalytics = "QRCodePromtPay";
                            // Same timestamp steps as the transfer branch; only pay_type QRCode
                            // and the analytics label differ.
                            DateTime dtTransferDate = DateTime.Parse(SelectedDate);
                            string transferDate = dtTransferDate.ToString("yyyy-MM-dd");
                            dtTransferDate = DateTime.Parse(transferDate);
                            dtTransferDate = dtTransferDate.AddHours(SelectedHour - 7);
                            dtTransferDate = dtTransferDate.AddMinutes(SelectedMinute);
                            string transferDateTIme = dtTransferDate.ToString(@"yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                            BankDetail bankPromtPayDetail = new BankDetail()
                            {
                                _id = SelectedBankAccount._id,
                                account_number = SelectedBankAccount.account_number,
                                bank_id = SelectedBankAccount.bank_id
                            };
                            SegmentDetail promtPayDetail = new SegmentDetail()
                            {
                                pay_type = (int)PaymentType.QRCode,
                                price = GrandTotal,
                                timestamp = transferDateTIme,
                                reference_number = Transaction,
                                note = Note,
                                bank_id = SelectedBankAccount._id,
                                bank_detail = bankPromtPayDetail,
                                member = SelectedMember,
                                member_type = int.Parse(MemberType),
                                selected_exchange_rate = SelectedExchangeRate,
                                new_total_paid = TotalPaid
                            };
                            param.Add("SegmentDetail", promtPayDetail);
                        }
                        break;
                    // ONLINE
                    case 2:
                        paymentTypeAnalytics = "Online";
                        // Same timestamp steps again, with the selected online payment attached by
                        // id and as detail.
                        DateTime dtDate = DateTime.Parse(SelectedDate);
                        string date = dtDate.ToString("yyyy-MM-dd");
                        dtDate = DateTime.Parse(date);
                        dtDate = dtDate.AddHours(SelectedHour - 7);
                        dtDate = dtDate.AddMinutes(SelectedMinute);
                        string onlineDate = dtDate.ToString(@"yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                        SegmentDetail onlineDetail = new SegmentDetail()
                        {
                            pay_type = (int)PaymentType.Online,
                            price = GrandTotal,
                            timestamp = onlineDate,
                            reference_number = Transaction,
                            note = Note,
                            online_pay_id = SelectedOnlinePayment._id,
                            online_pay_detail = SelectedOnlinePayment,
                            member = SelectedMember,
                            member_type = int.Parse(MemberType),
                            selected_exchange_rate = SelectedExchangeRate,
                            new_total_paid = TotalPaid
                        };
                        param.Add("SegmentDetail", onlineDetail);
                        break;
                    // CARD
                    case 3:
                        paymentTypeAnalytics = "CreditOrDebit";
                        BankDetail bankDetail = new BankDetail()
                        {
                            _id = SelectedBank._id,
                            name_th = SelectedBank.name_th,
                            name_en = SelectedBank.name_en,
                            abbreviation = SelectedBank.abbreviation,
                            image = SelectedBank.image
                        };
                        // CardType Credit maps to PaymentType.Credit and anything else to Debit.
                        // The selected bank's fields are copied into a BankDetail.
                        SegmentDetail cardDetail = new SegmentDetail()
                        {
                            pay_type = CardType.Equals("Credit") ? (int)PaymentType.Credit : (int)PaymentType.Debit,
                            price = GrandTotal,
                            credit_type_id = SelectedCreditCard._id,
                            bank_id = SelectedBank._id,
                            last_4_digits = LastFourDigits,
                            trace_number = TraceNumber,
                            note = Note,
                            credit_detail = SelectedCreditCard,
                            bank_detail = bankDetail,
                            member = SelectedMember,
                            member_type = int.Parse(MemberType),
                            selected_exchange_rate = SelectedExchangeRate,
                            new_total_paid = TotalPaid
                        };
                        param.Add("SegmentDetail", cardDetail);
                        break;
                    // SELL ON CREDIT
                    case 4:
                        paymentTypeAnalytics = "SellOnCredit";
                        SegmentDetail sellOnCreditDetail = new SegmentDetail()
                        {
                            pay_type = (int)PaymentType.SellOnCredit,
                            price = GrandTotal,
                            member = SelectedMember,
                            member_type = int.Parse(MemberType),
                            selected_exchange_rate = SelectedExchangeRate,
                            new_total_paid = TotalPaid
                        };
                        param.Add("SegmentDetail", sellOnCreditDetail);
                        break;
                    // An unknown tab adds no SegmentDetail, but the amount and orders are still
                    // returned.
                    default:
                        paymentTypeAnalytics = "";
                        break;
                }

                param.Add("ValueNumpad", double.Parse(DisplayNumber));
                param.Add("ProductNameOptional", ProductNameOptional);
                // The quick-sale product takes the keyed amount as both price and special price
                // before it joins the orders.
                SelectedProduct.price = double.Parse(DisplayNumber);
                SelectedProduct.special_price = double.Parse(DisplayNumber);
                OrderProductList.Add(SelectedProduct);
                param.Add("orders", OrderProductList);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
                // Analytics are sent only after the close request has returned.
                SendTrackAnlytics("PaymentType " + paymentTypeAnalytics);
            }
            catch (Exception ex)
            {
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
            finally
            {
                _isActionPerformed = false;
            }

        }
    }
}
