/*
 * A Prism dialog view model for taking payment on a sale: the amount is entered on a numpad and
 * the cashier picks a payment channel. SelectedPaymentType acts as the central switch. Depending
 * on the type, it prefills the rounded NetTotal, starts or stops the EDC connection timer,
 * generates a bank QR for the current BankType, or closes the dialog. BankType switches between
 * Kbank QR, Beam QR, PromptPay and Transfer. When a Kbank QR or a Beam charge is still live, it
 * asks the user to confirm or releases the charge before storing the new choice. ValueNumpad,
 * SelectedBankAccount and SelectedCreditCard all prompt SubmitPaymentCommand to re-check whether
 * it can run. DisplayNumber copies one string to every per-channel display. timerEDCConnected must
 * exist before SelectedPaymentType is first set, because the setter uses it without a null check.
 */
using Newtonsoft.Json;
using solbeto.EDCLib.Model.Enum;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using Prism.Commands;
using MessageBox = System.Windows.MessageBox;
using solbeto.EDCLib.Services;

namespace solbeto.ViewModels
{
    public partial class NumpadForSaleViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name passed to ShowConfirmDialogAsync, so the "change payment channel" confirmation
        /// opens inside this dialog's host.
        /// </summary>
        const string NUMPAD_FOR_SALE_DIALOG_HOST = "NumpadForSaleDialogHost";
        private readonly IDialogService _dialogService;
        private readonly IEventAggregator _ea;
        /// <summary>
        /// The BankType setter uses this to cancel an outstanding Kbank QR transaction by its
        /// partner transaction id before switching to PromptPay or Transfer.
        /// </summary>
        private readonly IShopsRepository _repository;

        /// <summary>
        /// The source amount for the prefilled payment value. SelectedPaymentType passes it through
        /// AdjustRoundingNumber and then rounds to two decimals, away from zero.
        /// </summary>
        private double _netTotal;
        public double NetTotal
        {
            get { return _netTotal; }
            set { SetProperty(ref _netTotal, value); }
        }
        /// <summary>
        /// A public field rather than a SetProperty-backed property, so assigning it never raises
        /// PropertyChanged.
        /// </summary>
        public double RoundingAmount;
        /// <summary>
        /// Cleared to 0.0 when payment type 0 is selected, together with the numpad and display
        /// strings.
        /// </summary>
        private double tempNumber;
        private bool isPayment;


        public bool _isActionPerformed { get; set; }
        /// <summary>
        /// These three are plain auto-properties with no SetProperty call, so bindings to them are
        /// not refreshed when they change.
        /// </summary>
        public ProviderType edcProvider { get; set; }
        public ProviderType _activeEDCProvider { get; set; }
        public EDCModelType edcModel { get; set; }
        /// <summary>
        /// Enabled only while SelectedPaymentType is 6. The setter switches it off on every change
        /// and turns it back on only in case 6.
        /// </summary>
        private DispatcherTimer timerEDCConnected;
        private DispatcherTimer timeoutEDCSendData;
        private DispatcherTimer timeoutEDCACK;
        private bool _edcQrPollingActive;
        private EdcQrPollingController _qrPollingController;

        private DispatcherTimer timerQRCodeKbank;
        public int remainingACKTimeout { get; set; }
        public int remainingQRCodeKbankTimeout { get; set; }
        public int inquiryQRCodeCounter { get; set; }
        private int _remainingEDCTimeout;
        public int remainingEDCTimeout
        {
            get { return _remainingEDCTimeout; }
            set { SetProperty(ref _remainingEDCTimeout, value); }
        }

        private double _edcPaymentAmount;
        public double EDCPaymentAmount
        {
            get { return _edcPaymentAmount; }
            set { SetProperty(ref _edcPaymentAmount, value); }
        }

        /// <summary>
        /// _log records information traces, such as the partner transaction id sent for a Kbank QR
        /// cancel. _logError receives the exception object when that cancel throws.
        /// </summary>
        Logger _log;
        Logger _logError;

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }


        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        public int WidthDialog
        {
            get { return _widthDialog; }
            set { SetProperty(ref _widthDialog, value); }
        }

        public int MinHeightDialog
        {
            get { return _minHeightDialog; }
            set { SetProperty(ref _minHeightDialog, value); }
        }

        private bool _isQRCodeKbankLessZero;
        public bool isQRCodeKbankLessZero
        {
            get { return _isQRCodeKbankLessZero; }
            set { SetProperty(ref _isQRCodeKbankLessZero, value); }
        }

        /// <summary>
        /// Like the other flags here, this one is stored through SetProperty, which raises
        /// PropertyChanged only when the new value differs from the current one.
        /// </summary>
        private bool _isQuickSaleMode;
        public bool isQuickSaleMode
        {
            get { return _isQuickSaleMode; }
            set { SetProperty(ref _isQuickSaleMode, value); }
        }

        private bool _isSellOnCredit;
        public bool isSellOnCredit
        {
            get { return _isSellOnCredit; }
            set { SetProperty(ref _isSellOnCredit, value); }
        }

        public string ModeType
        {
            get { return _modeType; }
            set { SetProperty(ref _modeType, value); }
        }

        private bool _isMultiplePay;
        public bool isMultiplePay
        {
            get { return _isMultiplePay; }
            set { SetProperty(ref _isMultiplePay, value); }
        }

        private List<Product> _orderProductList;
        public List<Product> OrderProductList
        {
            get { return _orderProductList; }
            set { SetProperty(ref _orderProductList, value); }
        }

        private bool _isAddMember;
        public bool isAddMember
        {
            get { return _isAddMember; }
            set { SetProperty(ref _isAddMember, value); }
        }

        private bool _isBank;
        public bool isBank
        {
            get { return _isBank; }
            set { SetProperty(ref _isBank, value); }
        }

        private bool _isOnline;
        public bool isOnline
        {
            get { return _isOnline; }
            set { SetProperty(ref _isOnline, value); }
        }

        private bool _isCard;
        public bool isCard
        {
            get { return _isCard; }
            set { SetProperty(ref _isCard, value); }
        }

        private bool _isFoodDelivery;
        public bool isFoodDelivery
        {
            get { return _isFoodDelivery; }
            set { SetProperty(ref _isFoodDelivery, value); }
        }

        private bool _isShowQRCode;
        public bool isShowQRCode
        {
            get { return _isShowQRCode; }
            set { SetProperty(ref _isShowQRCode, value); }
        }

        private bool _isAddMoreView;
        public bool isAddMoreView
        {
            get { return _isAddMoreView; }
            set { SetProperty(ref _isAddMoreView, value); }
        }

        private bool _isEnableAvoidVat;
        public bool isEnableAvoidVat
        {
            get { return _isEnableAvoidVat; }
            set { SetProperty(ref _isEnableAvoidVat, value); }
        }

        private bool _isNewTotalPaid;
        public bool isNewTotalPaid
        {
            get { return _isNewTotalPaid; }
            set { SetProperty(ref _isNewTotalPaid, value); }
        }

        private bool _isLoadingQRCodeKbank;
        public bool isLoadingQRCodeKbank
        {
            get { return _isLoadingQRCodeKbank; }
            set { SetProperty(ref _isLoadingQRCodeKbank, value); }
        }

        private bool _isGeneratingQRCodeKbank;
        private bool _isLoadingInquiry;
        public bool isLoadingInquiry
        {
            get { return _isLoadingInquiry; }
            set { SetProperty(ref _isLoadingInquiry, value); }
        }

        private bool _isQRCodeKbankExpire;
        public bool isQRCodeKbankExpire
        {
            get { return _isQRCodeKbankExpire; }
            set { SetProperty(ref _isQRCodeKbankExpire, value); }
        }

        private bool _isKioskPayWith;
        public bool isKioskPayWith
        {
            get { return _isKioskPayWith; }
            set { SetProperty(ref _isKioskPayWith, value); }
        }

        private UserPackageBalancesData _packageBalance;
        public UserPackageBalancesData PackageBalance
        {
            get { return _packageBalance; }
            set { SetProperty(ref _packageBalance, value); }
        }

        private double _grandTotal;
        public double GrandTotal
        {
            get { return _grandTotal; }
            set { SetProperty(ref _grandTotal, value); }
        }

        /// <summary>
        /// The amount string entered on the numpad. Every assignment re-checks
        /// SubmitPaymentCommand's CanExecute and tells BeamQr the amount changed, even when
        /// SetProperty finds the value unchanged. Both calls are null-conditional, so the property
        /// can be set before the command or BeamQr exist.
        /// </summary>
        public string ValueNumpad
        {
            get { return _valueNumpad; }
            set
            {
                SetProperty(ref _valueNumpad, value);
                SubmitPaymentCommand?.RaiseCanExecuteChanged();
                BeamQr?.NotifyAmountChanged();
            }
        }

        /// <summary>
        /// Fans a single value out to all six per-channel display strings. For example, setting
        /// "150" makes DisplayCashNumber through DisplayFoodDeliveryNumber all "150", overwriting
        /// anything set on them individually.
        /// </summary>
        public string DisplayNumber
        {
            get { return _displayNumber; }
            set
            {
                SetProperty(ref _displayNumber, value);
                DisplayCashNumber = _displayNumber;
                DisplayBankNumber = _displayNumber;
                DisplayCreditNumber = _displayNumber;
                DisplayEDCNumber = _displayNumber;
                DisplayOnlineNumber = _displayNumber;
                DisplayFoodDeliveryNumber = _displayNumber;
            }
        } 

        /// <summary>
        /// Each per-channel display string can be set on its own, but the next DisplayNumber
        /// assignment replaces it.
        /// </summary>
        public string DisplayCashNumber
        {
            get { return _displayCashNumber; }
            set { SetProperty(ref _displayCashNumber, value); }
        }

        public string DisplayBankNumber
        {  
            get { return _displayBankNumber; }
            set { SetProperty(ref _displayBankNumber, value); }
        }

        public string DisplayOnlineNumber
        {
            get { return _displayOnlineNumber; }
            set { SetProperty(ref _displayOnlineNumber, value); }
        }

        public string DisplayFoodDeliveryNumber
        {
            get { return _displayFoodDeliveryNumber; }
            set { SetProperty(ref _displayFoodDeliveryNumber, value); }
        }

        public string DisplayCreditNumber
        {
            get { return _displayCreditNumber; }
            set { SetProperty(ref _displayCreditNumber, value); }
        }

        public string DisplayEDCNumber
        {
            get { return _displayEDCNumber; }
            set { SetProperty(ref _displayEDCNumber, value); }
        }

        /// <summary>
        /// The unfiltered account list. HandleSelectedBankPromtPay and HandleSelectedBankTransfer
        /// rebuild BankAccountList from it, so it must be non-null before either runs.
        /// </summary>
        private List<BankAccount> _baseBankAccountList;
        public List<BankAccount> BaseBankAccountList
        {
            get { return _baseBankAccountList; }
            set { SetProperty(ref _baseBankAccountList, value); }
        }

        /// <summary>
        /// Replaced with a new collection on each PromptPay or Transfer selection rather than
        /// modified in place, so bindings see a whole new list.
        /// </summary>
        private ObservableCollection<BankAccount> _bankAccountList;
        public ObservableCollection<BankAccount> BankAccountList
        {
            get { return _bankAccountList; }
            set { SetProperty(ref _bankAccountList, value); }
        }

        private BankAccount _selectedBankAccount;
        /// <summary>
        /// Changing the account re-checks SubmitPaymentCommand, since the chosen account can decide
        /// whether payment may be submitted.
        /// </summary>
        public BankAccount SelectedBankAccount
        {
            get { return _selectedBankAccount; }
            set 
            { 
                SetProperty(ref _selectedBankAccount, value); 
                SubmitPaymentCommand?.RaiseCanExecuteChanged();
            }
        }

        private ObservableCollection<int> _hourList;
        public ObservableCollection<int> HourList
        {
            get { return _hourList; }
            set { SetProperty(ref _hourList, value); }
        }

        private int _selectedHour;
        public int SelectedHour
        {
            get { return _selectedHour; }
            set { SetProperty(ref _selectedHour, value); }
        }

        private ObservableCollection<int> _minuteList;
        public ObservableCollection<int> MinuteList
        {
            get { return _minuteList; }
            set { SetProperty(ref _minuteList, value); }
        }

        private int _selectedMinute;
        public int SelectedMinute
        {
            get { return _selectedMinute; }
            set { SetProperty(ref _selectedMinute, value); }
        }

        /// <summary>
        /// Selecting a payment type prefills the amount, starts channel-specific work and then
        /// resets the per-payment detail fields. The branches key on the numbers 0, 1, 2, 5, 6 and
        /// 7, with a default branch for everything else.
        /// </summary>
        private int _selectedPaymentType;
        public int SelectedPaymentType
        {
            get { return _selectedPaymentType; }
            set
            {
                // The result of SetProperty is ignored, so the whole dispatch runs again even when
                // the same type is reselected. Choosing type 1 twice, for example, triggers QR
                // generation twice.
                SetProperty(ref _selectedPaymentType, value); 

                // The EDC timer is switched off first, so that leaving type 6 for any other type
                // stops it.
                timerEDCConnected.IsEnabled = false;
                switch (value)
                {
                    // Type 6 re-enables the EDC timer, refreshes the EDC options and prefills the
                    // rounded total. For example, if AdjustRoundingNumber returns 99.125, rounding
                    // away from zero gives 99.13, and "99.13" goes to both ValueNumpad and
                    // DisplayNumber.
                    case 6:
                        timerEDCConnected.IsEnabled = true;
                        RefreshEDCPaymentOptionsIfAvailabilityChanged();
                        double NetTotalTemp = Helper.Utility.Instance.AdjustRoundingNumber(NetTotal, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
                        NetTotalTemp = Math.Round(NetTotalTemp, 2, MidpointRounding.AwayFromZero);
                        this.ValueNumpad = NetTotalTemp.ToString();
                        this.DisplayNumber = NetTotalTemp.ToString();
                        SubmitPaymentCommand?.RaiseCanExecuteChanged();
                        break;
                    // Type 7 does not change the amount. It closes the dialog with
                    // ButtonResult.Ignore and a parameter AddMoreInfoType = "MultiplePay", which
                    // the opener can read from the result.
                    case 7:
                        DialogParameters param = new DialogParameters();
                        param.Add("AddMoreInfoType", "MultiplePay");

                        DialogResult resultAddMoreInfo = new DialogResult(ButtonResult.Ignore, param);
                        RequestClose?.Invoke(resultAddMoreInfo);
                        break;
                    // Type 0 zeroes the numpad, the display and tempNumber, then publishes the
                    // close-dialog activity event.
                    case 0:
                        this.ValueNumpad = "0";
                        this.DisplayNumber = "0";
                        tempNumber = 0.0;
                        PublishSOLVENORhowCloseDialogActivity();
                        break;
                    // Every other type uses the same rounding as type 6 to prefill the amount,
                    // then does work specific to the channel.
                    default:
                        double totalPaymentTemp = Helper.Utility.Instance.AdjustRoundingNumber(NetTotal, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
                        totalPaymentTemp = Math.Round(totalPaymentTemp, 2, MidpointRounding.AwayFromZero);
                        this.ValueNumpad = totalPaymentTemp.ToString();
                        this.DisplayNumber = totalPaymentTemp.ToString();

                        // Type 1 generates a QR that matches the current BankType. The Equals
                        // calls dereference BankType, so it must be non-null whenever type 1 is
                        // selected.
                        if (value == 1)
                        {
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
                                // The returned task is discarded, so the setter does not wait for
                                // Beam QR generation, and any exception is left on the task.
                                _ = BeamQr.AutoGenerateAsync();
                            }
                        }
                        else if (value == 2)
                        {
                            OnShowQRCODEInCustomerDisplay(false);
                            PublishSOLVENORhowOnlinePayment();
                        }
                        else if (value == 5)
                        {
                            PublishSOLVENORhowCloseDialogActivity();
                        }
                        else
                        {
                            if (QRCodePromtPayImage != null)
                            {
                                QRCodePromtPayImage = null;
                            }
                            PublishSOLVENORhowCloseDialogActivity();
                        }

                        break;
                }

                // This reset runs after every branch, including type 7, which has already
                // requested the dialog to close. CardType and EDCType return to "Credit",
                // MemberType to "1", and the reference, note, digit, trace and approval fields
                // become empty.
                ReferenceNumber = "";
                Note = "";
                CardType = "Credit";
                EDCType = "Credit";
                MemberType = "1";
                LastFourDigits = "";
                TraceNumber = "";
                ApprovalCode = "";
            }
        }

        private string _selectedDate;
        public string SelectedDate
        {
            get { return _selectedDate; }
            set { SetProperty(ref _selectedDate, value); }
        }


        /// <summary>
        /// Switches the bank payment channel. Only "QRCodeBeam", "QRCodeKbank", "QRCodePromtPay"
        /// and "Transfer" are stored. Any other non-null string is dropped, and only the CanExecute
        /// re-check at the end runs.
        /// </summary>
        private string _bankType;
        public string BankType
        {
            get { return _bankType; }
            set
            {
                // A null value skips all channel logic and is stored directly, without re-checking
                // the submit command.
                if (value != null)
                {
                    // Leaving Beam while its charge is live: the charge is released first, and the
                    // callback re-enters this setter with the same value. Until then nothing is
                    // stored, and a Background-priority PropertyChanged makes the bound selector
                    // re-read the unchanged stored value.
                    if (!value.Equals("QRCodeBeam") && BeamQr != null && BeamQr.HasLiveCharge)
                    {
                        string newSelection = value;
                        ReleaseBeamQrThenAsync(() => BankType = newSelection);
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            RaisePropertyChanged(nameof(BankType))),
                            System.Windows.Threading.DispatcherPriority.Background);
                        return;
                    }

                    // Switching to Beam while a Kbank QR exists and CanCloseDialogForQRKbank is
                    // false asks the user first. If the user declines, BankType keeps its old
                    // value.
                    if (value.Equals("QRCodeBeam"))
                    {
                        if (!string.IsNullOrWhiteSpace(LatestKbankQRCode) && !CanCloseDialogForQRKbank)
                        {
                            // The confirmation is not awaited. The setter returns while the prompt
                            // is open, and _bankType changes only inside the callback, after the
                            // user confirms.
                            Helper.Utility.Instance.ShowConfirmDialogAsync("เปลี่ยนช่องทางชำระเงิน", "เมื่อเปลี่ยนช่องทางชำระเงิน จะยกเลิกการสร้าง คิวอาร์ (กสิกร) ปัจจุบัน", "ยืนยัน", "ยกเลิก", NUMPAD_FOR_SALE_DIALOG_HOST, async (result) =>
                            {
                                if (result)
                                {
                                    // Order on confirm: cancel the Kbank QR, store the new type,
                                    // clear the Kbank cache, then enter Beam mode.
                                    await CancelLatestKbankQrAsync();
                                    SetProperty(ref _bankType, value);
                                    ClearCacheQRCodeKbank(false);
                                    EnterBeamQrMode();
                                }
                            });
                        }
                        else
                        {
                            SetProperty(ref _bankType, value);
                            EnterBeamQrMode();
                        }
                    }
                    else if (value.Equals("QRCodeKbank"))
                    {
                        // A QR is generated only when the value actually changed. Reselecting
                        // Kbank while it is already current does not create a second Kbank QR.
                        bool isChanged = SetProperty(ref _bankType, value);
                        if (isChanged)
                        {
                            OnGenerateQRCoreKbank();
                        }
                    }
                    else if (value.Equals("QRCodePromtPay"))
                    {
                        // PromptPay uses the same confirmation gate as Beam. Here, however, the
                        // cancel call is made inline, using the partner transaction id held on
                        // Utility.Instance.
                        if (!string.IsNullOrWhiteSpace(LatestKbankQRCode) && !CanCloseDialogForQRKbank)
                        {
                            Helper.Utility.Instance.ShowConfirmDialogAsync("เปลี่ยนช่องทางชำระเงิน", "เมื่อเปลี่ยนช่องทางชำระเงิน จะยกเลิกการสร้าง คิวอาร์ (กสิกร) ปัจจุบัน", "ยืนยัน", "ยกเลิก", NUMPAD_FOR_SALE_DIALOG_HOST, async (result) =>
                            {
                                if (result)
                                {
                                    // call cancel
                                    try
                                    {
                                        string partnerTxnUID = Helper.Utility.Instance.latestKbankPartnerTxnUid;
                                        _log.Information($"QR API Close Dialog => totalPaid: {ValueNumpad}, partnerTxnUid: {partnerTxnUID}");

                                        // With no stored partner transaction id, there is no
                                        // cancel request to send, and the switch still goes ahead.
                                        if (!string.IsNullOrWhiteSpace(partnerTxnUID))
                                        {
                                            await _repository.CancelQRCodeKbank(partnerTxnUID);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _log.Information($"QR API Close Dialog Error => msg: {ex.Message}, totalPaid: {ValueNumpad}, partnerTxnUid: {Helper.Utility.Instance.latestKbankPartnerTxnUid}");
                                        _logError.Error(ex, ex.Message);
                                    }

                                    // The new type is stored and the Kbank cache cleared before
                                    // the PromptPay accounts are loaded, which may in turn
                                    // generate a new QR.
                                    SetProperty(ref _bankType, value);
                                    ClearCacheQRCodeKbank(false);
                                    HandleSelectedBankPromtPay();
                                }
                            });
                        }
                        else
                        {
                            SetProperty(ref _bankType, value);
                            HandleSelectedBankPromtPay();
                        }
                    }
                    else if (value.Equals("Transfer"))
                    {
                        // Transfer follows the same confirm, cancel, clear and load sequence as
                        // PromptPay. The difference is that it loads every bank account.
                        if (!string.IsNullOrWhiteSpace(LatestKbankQRCode) && !CanCloseDialogForQRKbank)
                        {
                            Helper.Utility.Instance.ShowConfirmDialogAsync("เปลี่ยนช่องทางชำระเงิน", "เมื่อเปลี่ยนช่องทางชำระเงิน จะยกเลิกการสร้าง คิวอาร์ (กสิกร) ปัจจุบัน", "ยืนยัน", "ยกเลิก", NUMPAD_FOR_SALE_DIALOG_HOST, async (result) =>
                            {
                                if (result)
                                {
                                    // call cancel
                                    try
                                    {
                                        string partnerTxnUID = Helper.Utility.Instance.latestKbankPartnerTxnUid;
                                        _log.Information($"QR API Close Dialog => totalPaid: {ValueNumpad}, partnerTxnUid: {partnerTxnUID}");

                                        if (!string.IsNullOrWhiteSpace(partnerTxnUID))
                                        {
                                            await _repository.CancelQRCodeKbank(partnerTxnUID);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _log.Information($"QR API Close Dialog Error => msg: {ex.Message}, totalPaid: {ValueNumpad}, partnerTxnUid: {Helper.Utility.Instance.latestKbankPartnerTxnUid}");
                                        _logError.Error(ex, ex.Message);
                                    }

                                    SetProperty(ref _bankType, value);
                                    ClearCacheQRCodeKbank(false);
                                    HandleSelectedBankTransfer();
                                }
                            });
                        }
                        else
                        {
                            SetProperty(ref _bankType, value);
                            HandleSelectedBankTransfer();
                        }
                    }
                    // For the branches that store a value synchronously, this re-check sees the
                    // new BankType. For the confirmation branches it runs before the user answers.
                    SubmitPaymentCommand?.RaiseCanExecuteChanged();
                }
                else
                {
                    SetProperty(ref _bankType, value);
                }
            }
        }

        /// <summary>
        /// Limits the accounts to those with a non-blank prompt_pay_number, then selects the first
        /// account flagged is_default, or else the first in the list. Example: of three accounts,
        /// two have PromptPay numbers and neither is default, so the first of those two is
        /// selected. With no match the list is empty, and SelectedBankAccount keeps its previous
        /// value.
        /// </summary>
        private void HandleSelectedBankPromtPay()
        {
            List<BankAccount> tmpBankList = BaseBankAccountList.FindAll(item => !string.IsNullOrWhiteSpace(item.prompt_pay_number));
            BankAccountList = new ObservableCollection<BankAccount>(tmpBankList);

            if (BankAccountList.Count > 0)
            {
                var accountDefault = BankAccountList.Where(item => item.is_default).FirstOrDefault();
                if (accountDefault != null)
                {
                    SelectedBankAccount = accountDefault;
                }
                else
                {
                    SelectedBankAccount = BankAccountList[0];
                }

                // A QR is regenerated only when the bank payment type (1) is active. Choosing
                // PromptPay under any other payment type just prepares the account list.
                if (SelectedPaymentType == 1)
                {
                    HandleGenerateQRCodePromtPay();
                }
            }
        }

        /// <summary>
        /// Offers every base account. Selection follows the same rule as PromptPay: the first
        /// is_default account, or else the first account. A QR is generated only under payment type
        /// 1.
        /// </summary>
        private void HandleSelectedBankTransfer()
        {
            BankAccountList = new ObservableCollection<BankAccount>(BaseBankAccountList);
            if (BankAccountList.Count > 0)
            {
                var accountDefault = BankAccountList.Where(item => item.is_default).FirstOrDefault();

                if (accountDefault != null)
                {
                    SelectedBankAccount = accountDefault;
                }
                else
                {
                    SelectedBankAccount = BankAccountList[0];
                }

                if (SelectedPaymentType == 1)
                {
                    HandleGenerateQRCodePromtPay();
                }
            }
        }

        private string _cardType;
        /// <summary>
        /// Reset to "Credit" each time SelectedPaymentType is set.
        /// </summary>
        public string CardType
        {
            get { return _cardType; }
            set { SetProperty(ref _cardType, value); }
        }

        private string _edcType;
        /// <summary>
        /// Reset to "Credit" each time SelectedPaymentType is set.
        /// </summary>
        public string EDCType
        {
            get { return _edcType; }
            set { SetProperty(ref _edcType, value); }
        }
         
        private string _memberType;
        /// <summary>
        /// Reset to "1" each time SelectedPaymentType is set.
        /// </summary>
        public string MemberType
        {
            get { return _memberType; }
            set { SetProperty(ref _memberType, value); }
        }

        /// <summary>
        /// Extra info for multiple exchange ration
        /// </summary>
        private ExchangeRateData? _selectedExchangeRate = null;
        public ExchangeRateData? SelectedExchangeRate
        {
            get { return _selectedExchangeRate; }
            set { SetProperty(ref _selectedExchangeRate, value); }
        }
        private double _exchangeRatePaid = 0.0;
        public double ExchangeRatePaid
        {
            get { return _exchangeRatePaid; }
            set { SetProperty(ref _exchangeRatePaid, value); }
        }
        /// <summary>
        /// Starts as "$" and keeps that value until it is assigned.
        /// </summary>
        private string _exchangeRateSymbol = "$";
        public string ExchangeRateSymbol
        {
            get { return _exchangeRateSymbol; }
            set { SetProperty(ref _exchangeRateSymbol, value); }
        }
        private string _exchangeRateImage = "";
        public string ExchangeRateImage
        {
            get { return _exchangeRateImage; }
            set { SetProperty(ref _exchangeRateImage, value); }
        }

        private int _resultVerify;
        public int ResultVerify
        {
            get { return _resultVerify; }
            set { SetProperty(ref _resultVerify, value); }
        }

        private ObservableCollection<CreditCard> _creditCardList;
        public ObservableCollection<CreditCard> CreditCardList
        {
            get { return _creditCardList; }
            set { SetProperty(ref _creditCardList, value); }
        }

        private CreditCard _selectedCreditCard;
        /// <summary>
        /// Changing the card re-checks SubmitPaymentCommand, just as changing the bank account
        /// does.
        /// </summary>
        public CreditCard SelectedCreditCard
        {
            get { return _selectedCreditCard; }
            set { 
                SetProperty(ref _selectedCreditCard, value);
                SubmitPaymentCommand?.RaiseCanExecuteChanged();
            }
        }

        private ObservableCollection<FoodDelivery> _foodDeliveryList;
        public ObservableCollection<FoodDelivery> FoodDeliveryList
        {
            get { return _foodDeliveryList; }
            set { SetProperty(ref _foodDeliveryList, value); }
        }

        private FoodDelivery _selectedFoodDelivery;
        public FoodDelivery SelectedFoodDelivery
        {
            get { return _selectedFoodDelivery; }
            // Unlike the credit card and bank account selections, this setter does not re-check
            // SubmitPaymentCommand.
            set { SetProperty(ref _selectedFoodDelivery, value); }
        }

        private ObservableCollection<Bank> _bankList;
        public ObservableCollection<Bank> BankList
        {
            get { return _bankList; }
            set { SetProperty(ref _bankList, value); }
        }

        private ObservableCollection<OnlinePayment> _onlinePaymentList;
        public ObservableCollection<OnlinePayment> OnlinePaymentList
        {
            get { return _onlinePaymentList; }
            set { SetProperty(ref _onlinePaymentList, value); }
        }

        private bool _isMixOnlinePayment;

        public bool isShowMixOnlinePayment
        {
            get { return false; }
        }

        private OnlinePayment _selectedOnlinePayment;

        private bool _isEnableEDC;

        private SolveNorettings? _solveNorettings = null;
        /// <summary>
        /// Set to null in the SelectedPaymentType default branch for types other than 1, 2 and 5.
        /// </summary>
        private BitmapImage? _qrCodePromtPayImage = null;
        private ShopCurrency _shopCurrency;
        private BitmapImage _qrCodeKbankImage;
        private string _merchantId;
        private string _merchantAccountName;
        private string _multiplePayType;
        private Shop _shopSetting;
        private string _qrCodeKbankTimer;
        private string _beamMerchantId;
        private bool _isOfflineMode = false;
        private bool _isKioskMode = false;
        private bool _isKioskModeForSale = false;
        private bool _isPortraitDisplay = false;
        private bool _isEDCConnected;
        private List<EDCPayment>? _edcPaymentSourceList = null;
        private bool _isEDCPaymentListProvided = false;
        private string? _edcAvailabilitySignature = null;


        private bool _isEDCWaitingConnection = false;
        private string _edcWaitingConnectionText = "";
        private ObservableCollection<ExtraEDCPaymentOption> _edcPaymentList;
        private ExtraEDCPaymentOption _selectedEDCPayment;
        private ObservableCollection<EDCProviderFilterItem> _edcProviderFilterList;
        private EDCProviderFilterItem _selectedEDCProviderFilter;
        private bool _isEDCProviderFilterVisible;
        private bool _isEDCGridLayout = true;

        private Member? _selectedMember;
        private bool _isApplyingEnabledCredit = false;
        private Bank _selectedBank = null;
        private string _lastFourDigits;
        private string _traceNumber;
        private int _noteReceiptCount = 0;

        private DelegateCommand _printPromptPayCommand;

        private DelegateCommand _downloadQRCodeImageCommand;
        private DelegateCommand _addMemberCommand;
        private DelegateCommand _addNoteReceiptCommand;
        private DelegateCommand _currencyExchangeConverterCommand;
        private DelegateCommand _bankAccountSelectionCommand;
        private DelegateCommand<ExtraEDCPaymentOption> _selectedEDCTypeCommand;
        private DelegateCommand<EDCProviderFilterItem> _selectedEDCProviderFilterCommand;
        private DelegateCommand _toggleEDCLayoutCommand;
        private DelegateCommand _registerQRCodeKbankCommand;
        private DelegateCommand _generateQRCoreKbankCommand;
        private DelegateCommand _toggleKioskModeForSaleCommand;

        
        private PermissionData _permission;
        private List<Staff> _staffList;
        private DelegateCommand _copyRefKbankCodeCommand;

        private bool _edcSaleInProgress = false;
        private bool _isClosingDialog = false;
        private bool _edcCloseConfirmedByUser = false;
        private MQTTPaymentGatewaySentEvent _mqttPaymentGatewaySentEvent;
        private SubscriptionToken _mqttPaymentGatewayToken;
        /// <summary>
        /// The BankType setter asks for confirmation before moving to Beam, PromptPay or Transfer
        /// whenever LatestKbankQRCode is non-blank and CanCloseDialogForQRKbank is false.
        /// </summary>
        private string _latestKbankQRCode;
        private DialogResult? _latestDialogResult;
        private bool _beamQrPaidHandled = false;

        private DelegateCommand _addOnlinePaymentSegmentCommand;
        private DelegateCommand<SegmentDetail> _editOnlinePaymentSegmentCommand;
        private DelegateCommand<SegmentDetail> _removeOnlinePaymentSegmentCommand;
        private string? _currentAlertKey = null;
    }
}
