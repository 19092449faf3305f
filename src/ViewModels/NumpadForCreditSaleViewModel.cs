/*
 * A partial Prism dialog view model that backs a payment numpad. It holds the state for each
 * payment channel: cash, bank (a Kbank QR, a PromptPay or transfer QR, or a Beam QR), online, EDC
 * and others. Most setters do more than store a value. Choosing a payment type or bank type resets
 * the entered amount to the rounded TotalPaid and may start QR generation. Amount changes
 * re-evaluate SubmitPaymentCommand and tell BeamQr the amount moved. Switching the wallet away
 * from Beam first releases any live or held Beam charge and only then applies the new choice. The
 * EDC timer and SubmitPaymentCommand must exist before SelectedPaymentType or most Value*Numpad
 * setters run, because those setters use them without null checks.
 */
using System;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Commands;
using solbeto.Constant;
using Serilog.Core;
using solbeto.Model;
using solbeto.Helper;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Threading;
using Prism.Events;


namespace solbeto.ViewModels
{
    using Constants = solbeto.Constant.Constants;
    public partial class NumpadForCreditSaleViewModel : BindableBase, IDialogAware
    {
        private const string NUMPAD_FOR_CREATE_SALE_DIALOG_HOST = "NumpadForCreditSaleDialogHost";

        private readonly IDialogService _dialogService;
        private readonly IShopsRepository _repository;
        private readonly IEventAggregator _ea;
        
        private double tempNumber = 0;
        private bool isFullPayment = false;
        private bool isExactPaid = true;

        private DispatcherTimer timerEDCConnected;

        private DispatcherTimer timeoutEDCSendData;
        private DispatcherTimer timeoutEDCACK;
        private DispatcherTimer timerQRCodeKbank;
        private int _remainingEDCTimeout;
        /// <summary>
        /// A plain auto-property with no change notification, so bindings see a new value only when
        /// some other notification is raised.
        /// </summary>
        public bool _isActionPerformed { get; set; }
        public EDCLib.Model.Enum.ProviderType edcProvider { get; set; }
        public EDCLib.Model.Enum.ProviderType _activeEDCProvider { get; set; }
        public EDCLib.Model.Enum.EDCModelType edcModel { get; set; }

        /// <summary>
        /// The only EDC countdown here that raises PropertyChanged, so a bound countdown display
        /// refreshes on each assignment. remainingACKTimeout, remainingQRCodeKbankTimeout and
        /// inquiryQRCodeCounter below are plain auto-properties and do not notify.
        /// </summary>
        public int remainingEDCTimeout
        {
            get => _remainingEDCTimeout;
            set
            {
                SetProperty(ref _remainingEDCTimeout, value);
            }
        }
        public int remainingACKTimeout { get; set; }
        public int remainingQRCodeKbankTimeout { get; set; }
        public int inquiryQRCodeCounter { get; set; }
        
        private double _edcPaymentAmount;
        public double EDCPaymentAmount
        {
            get => _edcPaymentAmount;
            set => SetProperty(ref _edcPaymentAmount, value);
        }

        private Logger _log;
        private Logger _logError;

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

        private bool _isQuickSaleMode;
        public bool isQuickSaleMode
        {
            get => _isQuickSaleMode;
            set => SetProperty(ref _isQuickSaleMode, value);
        }

        private bool _isSellOnCredit;
        public bool isSellOnCredit
        {
            get => _isSellOnCredit;
            set => SetProperty(ref _isSellOnCredit, value);
        }

        public string ModeType
        {
            get => _modeType; set
            {
                SetProperty(ref _modeType, value);
            }
        }

        private bool _isMultiplePay;
        /// <summary>
        /// Changing this flag changes the result of BeamQrAvailable and BeamQrPromo, so all three
        /// Beam notifications are raised after every assignment.
        /// </summary>
        public bool isMultiplePay
        {
            get => _isMultiplePay; set
            {
                SetProperty(ref _isMultiplePay, value);
                RaiseBeamQrAvailabilityChanged();
            }
        }
        private List<Product> _orderProductList;

        public List<Product> OrderProductList
        {
            get => _orderProductList; set
            {
                SetProperty(ref _orderProductList, value);
            }
        }

        private bool _isMultiPaymentChannel;
        public bool isMultiPaymentChannel
        {
            get => _isMultiPaymentChannel;
            set => SetProperty(ref _isMultiPaymentChannel, value);
        }

        /// <summary>
        /// Like isMultiplePay, this flag feeds both Beam getters, so the Beam availability
        /// notifications follow every set.
        /// </summary>
        public bool isAllowMultipleChannel
        {
            get => _isAllowMultipleChannel;
            set
            {
                SetProperty(ref _isAllowMultipleChannel, value);
                RaiseBeamQrAvailabilityChanged();
            }
        }

        private string _beamMerchantId;
        public string BeamMerchantId
        {
            get => _beamMerchantId;
            set
            {
                // The Beam notifications are raised only when SetProperty reports a real change,
                // so assigning the same merchant id again does nothing extra.
                if (SetProperty(ref _beamMerchantId, value))
                {
                    RaiseBeamQrAvailabilityChanged();
                }
            }
        }

        public BeamQrPanelViewModel BeamQr { get; private set; }

        private string _beamPaidChargeId;
        private double _beamPaidAmount;

        /// <summary>
        /// Set while a paid Beam charge is held. Together with BeamQr.HasLiveCharge it decides
        /// HasBeamToRelease and IsBeamQrAmountLocked.
        /// </summary>
        private bool _beamPaidHeld;

        /// <summary>
        /// Raises change notifications for the three computed Beam properties, since they have no
        /// backing fields of their own. Any setter whose value feeds them must call this.
        /// </summary>
        private void RaiseBeamQrAvailabilityChanged()
        {
            RaisePropertyChanged(nameof(BeamQrAvailable));
            RaisePropertyChanged(nameof(BeamQrPromo));
            RaisePropertyChanged(nameof(BeamQrTabVisible));
        }

        /// <summary>
        /// True only when BeamMerchantId is an empty or whitespace string but not null.
        /// BeamQrAvailable needs a non-whitespace id, so the two values are never both true. A null
        /// id makes both false.
        /// </summary>
        public bool BeamQrPromo
        {
            get
            {
                // The channel condition is the same as in BeamQrAvailable. With isMultiplePay true
                // and isAllowMultipleChannel false it fails, so neither the promo nor the real
                // Beam tab shows.
                bool openForAdding = BeamMerchantId != null && string.IsNullOrWhiteSpace(BeamMerchantId) &&
                                     (isAllowMultipleChannel || !isMultiplePay);
                return openForAdding && !isKioskMode;
            }
        }

        /// <summary>
        /// The tab shows for a configured merchant or for the promo case, and kiosk mode hides
        /// both.
        /// </summary>
        public bool BeamQrTabVisible => BeamQrAvailable || BeamQrPromo;

        public bool BeamQrAvailable
        {
            get
            {
                // Example: a merchant id of "M1", single payment (isMultiplePay false) and not
                // kiosk gives true. The same id with isMultiplePay true and isAllowMultipleChannel
                // false gives false.
                bool configured = !string.IsNullOrWhiteSpace(BeamMerchantId) &&
                                  (isAllowMultipleChannel || !isMultiplePay);
                return configured && !isKioskMode;
            }
        }

        public bool BeamPaidHeld => _beamPaidHeld;
        /// <summary>
        /// True when BeamQr exists and has either a live charge or a paid charge held. The BankType
        /// setter checks this before it lets the wallet switch away from Beam.
        /// </summary>
        public bool HasBeamToRelease => BeamQr != null && (BeamQr.HasLiveCharge || _beamPaidHeld);

        /// <summary>
        /// True only while bank payment is selected, the bank type is "QRCodeBeam", and a Beam
        /// charge is live or paid-held. Comparing "QRCodeBeam".Equals(BankType) this way round also
        /// gives false rather than throwing when BankType is null.
        /// </summary>
        private bool IsBeamQrAmountLocked =>
            SelectedPaymentType == Constants.PAYMENT_TYPE_BANK &&
            "QRCodeBeam".Equals(BankType) &&
            BeamQr != null && (BeamQr.HasLiveCharge || _beamPaidHeld);

        private bool _isAddMember;
        public bool isAddMember
        {
            get => _isAddMember;
            set => SetProperty(ref _isAddMember, value);
        }


        private bool _isBank;
        public bool isBank
        {
            get => _isBank;
            set => SetProperty(ref _isBank, value);
        }

        private bool _isOnline;
        public bool isOnline
        {
            get => _isOnline;
            set => SetProperty(ref _isOnline, value);
        }

        private bool _isCard;
        public bool isCard
        {
            get => _isCard;
            set => SetProperty(ref _isCard, value);
        }


        private bool _isFoodDelivery;
        public bool isFoodDelivery
        {
            get => _isFoodDelivery;
            set => SetProperty(ref _isFoodDelivery, value);
        }

        private bool _isShowQRCode;
        public bool isShowQRCode
        {
            get => _isShowQRCode;
            set => SetProperty(ref _isShowQRCode, value);
        }

        private bool _isAddMoreView;
        public bool isAddMoreView
        {
            get => _isAddMoreView;
            set => SetProperty(ref _isAddMoreView, value);
        }

        private bool _isLoadingQRCodeKbank;
        public bool isLoadingQRCodeKbank
        {
            get => _isLoadingQRCodeKbank;
            set => SetProperty(ref _isLoadingQRCodeKbank, value);
        }

        private bool _isGeneratingQRCodeKbank;

        private bool _isLoadingInquiry;
        public bool isLoadingInquiry
        {
            get => _isLoadingInquiry;
            set => SetProperty(ref _isLoadingInquiry, value);
        }

        private bool _isQRCodeKbankExpire;
        public bool isQRCodeKbankExpire
        {
            get => _isQRCodeKbankExpire;
            set => SetProperty(ref _isQRCodeKbankExpire, value);
        }

        private double _grandTotal;
        public double GrandTotal
        {
            get => _grandTotal;
            set => SetProperty(ref _grandTotal, value);
        }

        private double _totalPaid;
        public double TotalPaid
        {
            get => _totalPaid;
            set => SetProperty(ref _totalPaid, value);
        }

        private List<BankAccount> _baseBankAccountList;
        public List<BankAccount> BaseBankAccountList
        {
            get => _baseBankAccountList;
            set => SetProperty(ref _baseBankAccountList, value);
        }

        private ObservableCollection<BankAccount> _bankAccountList;
        public ObservableCollection<BankAccount> BankAccountList
        {
            get => _bankAccountList;
            set => SetProperty(ref _bankAccountList, value);
        }

        private BankAccount _selectedBankAccount;
        public BankAccount SelectedBankAccount
        {
            get => _selectedBankAccount;
            set
            {
                SetProperty(ref _selectedBankAccount, value);
                // The selected account feeds the submit check, so the command re-evaluates
                // whenever an account is picked, including the automatic default pick in the
                // BankType setter.
                SubmitPaymentCommand.RaiseCanExecuteChanged();
            }
        }

        private ObservableCollection<int> _hourList;
        public ObservableCollection<int> HourList
        {
            get => _hourList;
            set => SetProperty(ref _hourList, value);
        }

        private int _selectedHour;
        public int SelectedHour
        {
            get => _selectedHour;
            set => SetProperty(ref _selectedHour, value);
        }

        private ObservableCollection<int> _minuteList;
        public ObservableCollection<int> MinuteList
        {
            get => _minuteList;
            set => SetProperty(ref _minuteList, value);
        }

        private int _selectedMinute;
        public int SelectedMinute
        {
            get => _selectedMinute;
            set => SetProperty(ref _selectedMinute, value);
        }

        /// <summary>
        /// Starts at 0. Setting it always runs the switch below, even when the value is unchanged,
        /// because SetProperty's result is ignored.
        /// </summary>
        private int _selectedPaymentType = 0;
        public int SelectedPaymentType
        {
            get => _selectedPaymentType;
            set
            {
                SetProperty(ref _selectedPaymentType, value);
                // The EDC connection timer is stopped on every switch and restarted only in the
                // EDC branch. Leaving EDC therefore always stops the polling. This needs
                // timerEDCConnected to be created first, or the setter throws.
                timerEDCConnected.IsEnabled = false;
                switch (value)
                {
                    case (Constants.PAYMENT_TYPE_CASH):

                        // Cash starts from an empty entry of "0", and tempNumber is cleared with
                        // it.
                        ValueNumpad = "0";
                        DisplayNumber = "0";
                        tempNumber = 0;
                        PublishSOLVENORhowCloseDialogActivity();
                        break;
                    case (Constants.PAYMENT_TYPE_BANK):
                        // Bank, online, EDC and default branches all prefill the amount with
                        // TotalPaid after the shop's rounding rule, so the cashier starts from the
                        // full rounded amount due.
                        var roundAmount = Utility.Instance.AdjustRoundingNumber(TotalPaid, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
                        ValueNumpad = roundAmount.ToString();
                        DisplayNumber = roundAmount.ToString();
                        // BankType.Equals is called on the current bank type, so BankType must
                        // already be non-null before bank payment is selected.
                        if (BankType.Equals("QRCodeKbank"))
                        {
                            OnGenerateQRCoreKbank();
                        }
                        else if (BankType.Equals("QRCodePromtPay") || BankType.Equals("Transfer"))
                        {
                            HandleGenerateQRCodePromtPay();
                        }
                        else if (BankType.Equals("QRCodeBeam"))
                        {
                            // The Beam QR is generated here without checking BeamQrAvailable,
                            // unlike the matching path in the BankType setter.
                            BeamQr.AutoGenerateAsync();
                        }
                        break;
                    case (Constants.PAYMENT_TYPE_ONLINE):
                        var roundAmountOnline = Utility.Instance.AdjustRoundingNumber(TotalPaid, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
                        ValueNumpad = roundAmountOnline.ToString();
                        DisplayNumber = roundAmountOnline.ToString();
                        OnShowQRCODEInCustomerDisplay(false);
                        PublishSOLVENORhowOnlinePayment();
                        break;
                    // Case 4 changes no amount and no display. It only receives the shared field
                    // reset after the switch.
                    case 4:
                        break;
                    case (Constants.PAYMENT_TYPE_EDC):
                        timerEDCConnected.IsEnabled = true;
                        var roundAmountEDC = Utility.Instance.AdjustRoundingNumber(TotalPaid, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
                        ValueNumpad = roundAmountEDC.ToString();
                        DisplayNumber = roundAmountEDC.ToString();
                        // Only EDC re-evaluates the submit command in this switch. The other
                        // branches rely on the ValueNumpad setter, which also re-evaluates it.
                        SubmitPaymentCommand.RaiseCanExecuteChanged();
                        break;
                    default:
                        var roundAmountDefault = Utility.Instance.AdjustRoundingNumber(TotalPaid, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
                        ValueNumpad = roundAmountDefault.ToString();
                        DisplayNumber = roundAmountDefault.ToString();
                        // Leaving for a type handled by the default branch drops any PromptPay QR
                        // image that was shown.
                        if (QRCodePromtPayImage != null)
                        {
                            QRCodePromtPayImage = null;
                        }
                        PublishSOLVENORhowCloseDialogActivity();
                        break;
                }
                // Reset input information after switching payment type 
                ReferenceNumber = "";
                // These resets run after every branch, including case 4. Card and EDC types go
                // back to "Credit" and MemberType goes back to "1".
                Note = "";
                CardType = "Credit";
                EDCType = "Credit";
                MemberType = "1";
                LastFourDigits = "";
                TraceNumber = "";
            }
        }

        private string _selectedDate;
        public string SelectedDate
        {
            get => _selectedDate;
            set => SetProperty(ref _selectedDate, value);
        }

        private string _bankType;
        public string BankType
        {
            get => _bankType;
            set
            {
                // Switching the active wallet while a customer may be scanning
                // would orphan their payment — release the live charge first.
                if (value != null && !value.Equals("QRCodeBeam") && HasBeamToRelease)
                {
                    // The target value is captured so the continuation can re-enter this setter
                    // once the release finishes. By then HasBeamToRelease should be false, so the
                    // second pass stores the value normally.
                    string target = value;
                    ReleaseBeamQrThenAsync(() => BankType = target);
                    // _bankType has not changed yet, so a Background-priority notification makes
                    // the bound selector read the old value back. This undoes the user's tentative
                    // click until the release completes.
                    System.Windows.Application.Current.Dispatcher
                        .BeginInvoke((System.Action)(() => RaisePropertyChanged(nameof(BankType))),
                            System.Windows.Threading.DispatcherPriority.Background);
                    return;
                }
                // isNewValue records whether the value really changed. Only the Kbank branch uses
                // it, so that re-selecting Kbank does not generate another QR.
                bool isNewValue = SetProperty(ref _bankType, value);
                if (value != null)
                {
                    if (value.Equals("QRCodeBeam"))
                    {
                        // A Kbank QR that is live and still blocks closing
                        // (CanCloseDialogForQRKbank false) is cancelled quietly before Beam takes
                        // over, so two QR charges are not pending at once.
                        if (!string.IsNullOrWhiteSpace(LatestKbankQRCode) && !CanCloseDialogForQRKbank)
                        {
                            CancelLiveKbankQrQuietlyAsync();
                        }
                        isAddMoreView = false;
                        if (BeamQrAvailable)
                        {
                            // Generation starts only when a real merchant id is configured and the
                            // channel and kiosk rules allow it. In the promo case nothing is
                            // generated.
                            BeamQr.AutoGenerateAsync();
                        }
                    }
                    else if (value.Equals("QRCodePromtPay"))
                    {
                        // Only accounts with a non-blank PromptPay number are listed for this
                        // wallet. BaseBankAccountList must be loaded first, or FindAll throws. If
                        // no account qualifies, the list is empty and the previous
                        // SelectedBankAccount stays as it was.
                        var topupBankAccountList = BaseBankAccountList.FindAll(item => !string.IsNullOrWhiteSpace(item.prompt_pay_number));
                        BankAccountList = new ObservableCollection<BankAccount>(topupBankAccountList);
                        if (BankAccountList.Count > 0)
                        {
                            // The account flagged is_default is preferred. Otherwise the first
                            // listed account is used. For example, with accounts A and B where
                            // only B is default, B is chosen.
                            var defaultAccount = BankAccountList.Where(item => item.is_default).FirstOrDefault();
                            if (defaultAccount != null)
                            {
                                SelectedBankAccount = defaultAccount;
                            }
                            else
                            {
                                SelectedBankAccount = BankAccountList[0];
                            }
                            // The QR is generated only when bank payment is the active type.
                            // Setting BankType while another type is shown only prepares the
                            // account list.
                            if (SelectedPaymentType == Constants.PAYMENT_TYPE_BANK)
                            {
                                HandleGenerateQRCodePromtPay();
                            }
                        }
                    }
                    else if (value.Equals("QRCodeKbank"))
                    {
                        if (isNewValue)
                        {
                            OnGenerateQRCoreKbank();
                        }
                    }
                    else if (value.Equals("Transfer"))
                    {
                        // Display All Account
                        BankAccountList = new ObservableCollection<BankAccount>(BaseBankAccountList);
                        if (BankAccountList.Count > 0)
                        {
                            var defaultAccount = BankAccountList.Where(item => item.is_default).FirstOrDefault();
                            if (defaultAccount != null)
                            {
                                SelectedBankAccount = defaultAccount;
                            }
                            else
                            {
                                SelectedBankAccount = BankAccountList[0];
                            }
                            if (SelectedPaymentType == Constants.PAYMENT_TYPE_BANK)
                            {
                                HandleGenerateQRCodePromtPay();
                            }
                        }
                    }
                    // Runs only for a non-null value. The null-conditional call lets this setter
                    // run before the command is constructed.
                    SubmitPaymentCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        private string _cardType;
        public string CardType
        {
            get => _cardType;
            set => SetProperty(ref _cardType, value);
        }

        private string _edcType;
        public string EDCType
        {
            get => _edcType;
            set => SetProperty(ref _edcType, value);
        }

        private string _memberType;
        public string MemberType
        {
            get => _memberType;
            set => SetProperty(ref _memberType, value);
        }

        private ExchangeRateData _selectedExchangeRate;
        public ExchangeRateData SelectedExchangeRate
        {
            get => _selectedExchangeRate;
            set => SetProperty(ref _selectedExchangeRate, value);
        }

        private double _exchangeRatePaid;
        public double ExchangeRatePaid
        {
            get => _exchangeRatePaid;
            set => SetProperty(ref _exchangeRatePaid, value);
        }

        private string _exchangeRateSymbol;
        public string ExchangeRateSymbol
        {
            get => _exchangeRateSymbol;
            set => SetProperty(ref _exchangeRateSymbol, value);
        }


        private string _exchangeRateImage;
        public string ExchangeRateImage
        {
            get => _exchangeRateImage;
            set => SetProperty(ref _exchangeRateImage, value);
        }

        private int _resultVerify;
        public int ResultVerify
        {
            get => _resultVerify;
            set => SetProperty(ref _resultVerify, value);
        }

        private ObservableCollection<CreditCard> _creditCardList;
        public ObservableCollection<CreditCard> CreditCardList
        {
            get => _creditCardList;
            set => SetProperty(ref _creditCardList, value);
        }

        private CreditCard _selectedCreditCard;
        public CreditCard SelectedCreditCard
        {
            get => _selectedCreditCard;
            set => SetProperty(ref _selectedCreditCard, value);
        }

        private ObservableCollection<FoodDelivery> _foodDeliveryList;
        public ObservableCollection<FoodDelivery> FoodDeliveryList
        {
            get => _foodDeliveryList;
            set => SetProperty(ref _foodDeliveryList, value);
        }

        private FoodDelivery _selectedFoodDelivery;
        public FoodDelivery SelectedFoodDelivery
        {
            get => _selectedFoodDelivery;
            set => SetProperty(ref _selectedFoodDelivery, value);
        }

        private ObservableCollection<Bank> _bankList;

        public ObservableCollection<Bank> BankList
        {
            get => _bankList;
            set => SetProperty(ref _bankList, value);
        }


        private ObservableCollection<OnlinePayment> _onlinePaymentList;
        public ObservableCollection<OnlinePayment> OnlinePaymentList
        {
            get => _onlinePaymentList;
            set => SetProperty(ref _onlinePaymentList, value);
        }

        private OnlinePayment _selectedOnlinePayment;
        public OnlinePayment SelectedOnlinePayment
        {
            get => _selectedOnlinePayment;
            set
            {
                // The customer display call receives false only when a non-null online payment is
                // picked while bank payment is active. Every other case, including clearing the
                // selection, passes true.
                SetProperty(ref _selectedOnlinePayment, value);
                if (value != null)
                {
                    if (SelectedPaymentType == Constants.PAYMENT_TYPE_BANK)
                    {
                        OnShowQRCODEInCustomerDisplay(false);
                    }
                    else
                    {
                        OnShowQRCODEInCustomerDisplay(true);
                    }
                }
                else
                {
                    OnShowQRCODEInCustomerDisplay(true);
                }

                // The online payment activity is published here only under bank payment. Under
                // online payment it is already published when SelectedPaymentType is set.
                if (SelectedPaymentType == Constants.PAYMENT_TYPE_BANK)
                {
                    PublishSOLVENORhowOnlinePayment();
                }
                SubmitPaymentCommand.RaiseCanExecuteChanged();
            }
        }

        public string ValueNumpad
        {
            get => _valueNumpad;
            set
            {
                // ValueNumpad is the shared amount that every branch of SelectedPaymentType
                // writes. Both follow-up calls are null-conditional, so this setter works before
                // the command or BeamQr exist.
                SetProperty(ref _valueNumpad, value);
                SubmitPaymentCommand?.RaiseCanExecuteChanged();
                BeamQr?.NotifyAmountChanged();
            }
        }

        public string DisplayNumber { get => _displayNumber; set { SetProperty(ref _displayNumber, value); } }

        public string DisplayCashNumber { get => _displayCashNumber; set { SetProperty(ref _displayCashNumber, value); } }

        public string ValueCashNumpad
        {
            get => _valueCashNumpad;
            set
            {
                SetProperty(ref _valueCashNumpad, value);
                // Unlike ValueNumpad, the per-channel Value*Numpad setters call
                // SubmitPaymentCommand directly, so they must not be assigned before the command
                // is created.
                SubmitPaymentCommand.RaiseCanExecuteChanged();

            }
        }

        public string DisplayBankNumber
        {
            get => _displayBankNumber;
            set
            {
                // BeamQr is notified only on a real change, so a repeated identical display value
                // does not trigger extra Beam work.
                if (SetProperty(ref _displayBankNumber, value))
                {
                    BeamQr?.NotifyAmountChanged();
                }
            }
        }

        public string ValueBankNumpad
        {
            get => _valueBankNumpad;
            set
            {
                SetProperty(ref _valueBankNumpad, value);
                SubmitPaymentCommand.RaiseCanExecuteChanged();

            }
        }
        public string DisplayOnlineNumber { get => _displayOnlineNumber; set { SetProperty(ref _displayOnlineNumber, value); } }

        public string ValueOnlineNumpad
        {
            get => _valueOnlineNumpad;
            set
            {
                SetProperty(ref _valueOnlineNumpad, value);
                SubmitPaymentCommand.RaiseCanExecuteChanged();

            }
        }

        public string DisplayFoodDeliveryNumber { get => _displayFoodDeliveryNumber; set { SetProperty(ref _displayFoodDeliveryNumber, value); } }

        public string ValueFoodDeliveryNumpad
        {
            get => _valueFoodDeliveryNumpad;
            set
            {
                SetProperty(ref _valueFoodDeliveryNumpad, value);
                SubmitPaymentCommand.RaiseCanExecuteChanged();

            }
        }

        public string DisplayCreditNumber { get => _displayCreditNumber; set { SetProperty(ref _displayCreditNumber, value); } }

        public string ValueCreditNumpad
        {
            get => _valueCreditNumpad;
            set
            {
                SetProperty(ref _valueCreditNumpad, value);
                SubmitPaymentCommand.RaiseCanExecuteChanged();

            }
        }

        public string DisplayEDCNumber
        {
            get => _displayEDCNumber;
            set
            {
                SetProperty(ref _displayEDCNumber, value);
                // isEnableQRKbank is true only when the text parses to exactly zero. "0.00" gives
                // true, while "150" and "" give false. Non-numeric text that is not blank makes
                // double.Parse throw.
                isEnableQRKbank = !string.IsNullOrWhiteSpace(value) && double.Parse(value) == 0;
            }
        }

        public string ValueEDCNumpad
        {
            get => _valueEDCNumpad;
            set
            {
                SetProperty(ref _valueEDCNumpad, value);
                SubmitPaymentCommand.RaiseCanExecuteChanged();

            }
        }

        /// <summary>
        /// Always true, so the mixed online payment option is always offered.
        /// </summary>
        public bool isShowMixOnlinePayment => true;

        private bool _isMixOnlinePayment;
        public bool isMixOnlinePayment
        {
            get => _isMixOnlinePayment;
            set
            {
                SetProperty(ref _isMixOnlinePayment, value);
                // Segments are cleared on every toggle, on or off, so entries from an earlier mix
                // never carry over.
                OnlinePaymentSegmentList.Clear();
                if (value)
                {
                    // Turning mixing on starts the amount from "0" and clears the single online
                    // selection. That clearing itself runs the SelectedOnlinePayment side effects
                    // (customer display and submit check) before the total is recalculated.
                    ValueNumpad = "0";
                    DisplayNumber = "0";
                    isAddMoreView = false;
                    SelectedOnlinePayment = null;
                }
                // Recalculated in both directions, so the total reflects the emptied segment list
                // even when mixing is switched off.
                RecalcMixOnlineTotal();
                SubmitPaymentCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The setter replaces the collection, while isMixOnlinePayment clears it in place.
        /// Anything bound to the old instance stops seeing updates after a replacement.
        /// </summary>
        public ObservableCollection<SegmentDetail> OnlinePaymentSegmentList
        {
            get => _onlinePaymentSegmentList;
            set => SetProperty(ref _onlinePaymentSegmentList, value);
        }

        private bool _isEnableEDCFromSetting;
        public bool isEnableEDCFromSetting
        {
            get => _isEnableEDCFromSetting;
            set => SetProperty(ref _isEnableEDCFromSetting, value);
        }

        private bool _isEnableQRKbank;
        public bool isEnableQRKbank
        {
            get => _isEnableQRKbank;
            set => SetProperty(ref _isEnableQRKbank, value);
        }

        private bool _isEDCConnected;
        public bool isEDCConnected
        {
            get => _isEDCConnected;
            set => SetProperty(ref _isEDCConnected, value);
        }

        private ObservableCollection<ExtraEDCPaymentOption> _edcPaymentList;

        public ObservableCollection<ExtraEDCPaymentOption> EDCPaymentList
        {
            get => _edcPaymentList;
            set => SetProperty(ref _edcPaymentList, value);
        }

        private ExtraEDCPaymentOption _selectedEDCPayment;

        private ObservableCollection<EDCProviderFilterItem> _edcProviderFilterList;

        private EDCProviderFilterItem _selectedEDCProviderFilter;

        private bool _isEDCProviderFilterVisible;

        private bool _isEDCGridLayout;

        private Member _selectedMember;
        private Bank _selectedBank;
        private string _lastFourDigits;
        private string _traceNumber;
        private string _referenceNumber;
        private int _noteReceiptCount;
        private UserPackageBalancesData _packageBalance;
        private SolveNorettings _solveNorettings;

        private BitmapImage _qrCodePromtPayImage;

        private ShopCurrency _shopCurrency;
        private bool _edcSaleInProgress;
        private string _inv;
        private string _merchantId;
        private string _merchantAccountName;

        private Shop _shopSetting;

        private string _qrCodeKbankTimer;

        private BitmapImage _qrCodeKbankImage;

        private bool _isKioskMode;

        private bool _isPortraitDisplay;

        private DelegateCommand _openCashCounterCommand;
        private DelegateCommand _generateQRCoreKbankCommand;
        private DelegateCommand _registerQRCodeKbankCommand;
        private DelegateCommand _printPromptPayCommand;
        private DelegateCommand _downloadQRCodeImageCommand;
        private DelegateCommand _addMemberCommand;
        private DelegateCommand _currencyExchangeConverterCommand;
        private DelegateCommand _bankAccountSelectionCommand;
        private DelegateCommand<ExtraEDCPaymentOption> _selectedEDCTypeCommand;
        private DelegateCommand<EDCProviderFilterItem> _selectedEDCProviderFilterCommand;
        private DelegateCommand _toggleEDCLayoutCommand;

        private DelegateCommand _toggleKioskModeForSaleCommand;

        private bool _isClosingDialog;
        private bool _edcCloseConfirmedByUser;
        private DelegateCommand _copyRefKbankCodeCommand;
        private string _latestKbankQRCode;

        private bool _isQRCodeKbankLessZero;

        private DialogResult _latestDialogResult;

        private bool _beamQrPaidHandled;
        private DelegateCommand _addOnlinePaymentSegmentCommand;
        private DelegateCommand<SegmentDetail> _editOnlinePaymentSegmentCommand;
        private DelegateCommand<SegmentDetail> _removeOnlinePaymentSegmentCommand;
    }
}
