/*
 * Lets the user describe one refund payment in a dialog: a channel (cash, transfer, QR code or
 * online), an amount no larger than what remains, and, for non-cash channels, a date, time,
 * reference and note. It returns a SegmentDetail and the price. OnDialogOpened reads every input
 * from the dialog parameters, builds the channel list from what is available and fills in
 * defaults; the SelectedChannel setter then loads the matching bank accounts. Amount and date come
 * back from the numpad and calendar dialogs through the shared dialog service, and SaveCommand
 * stays disabled until CanSave passes.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements IDialogAware so the dialog service drives it; OnDialogOpened must run before any
    /// command, because it sets the limits and lists that the rest of the class reads.
    /// </summary>
    public class RefundAddChannelDialogViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialogService;
        /// <summary>
        /// All four are set once in OnDialogOpened: _decimals controls rounding and currency
        /// display, _remaining is the upper bound for Amount, _isZeroAllowed lets a zero amount be
        /// saved, and _preferredBankId picks the initial bank account.
        /// </summary>
        private int _decimals;
        private double _remaining;
        private bool _isZeroAllowed;
        private string _preferredBankId;

        public string Title => "RefundAddChannel".Translate();

        /// <summary>
        /// One entry in the channel picker; PayType holds a PaymentType value as an int and Title
        /// holds its display name.
        /// </summary>
        public class ChannelOption
        {
            public int PayType { get; set; }
            public string Title { get; set; }
        }
        public List<ChannelOption> ChannelOptions { get; private set; } = new List<ChannelOption>();

        private ChannelOption _selectedChannel;
        public ChannelOption SelectedChannel
        {
            get { return _selectedChannel; }
            set
            {
                // The extra notifications and the bank reload run only when the value really
                // changes; LoadBankAccounts swaps the account list when moving between transfer
                // and QR code.
                if (!SetProperty(ref _selectedChannel, value)) return;
                RaisePropertyChanged(nameof(IsBankChannel));
                RaisePropertyChanged(nameof(IsOnline));
                RaisePropertyChanged(nameof(HasManualDetails));
                LoadBankAccounts();
            }
        }

        /// <summary>
        /// True for transfer, QR code and online, the channels that need a date, time, reference
        /// and note; cash is the only offered option for which it is false.
        /// </summary>
        public bool HasManualDetails => IsBankChannel || IsOnline;

        // ----- วัน-เวลา -----
        private string _selectedDate;
        public string SelectedDate
        {
            get { return _selectedDate; }
            set { SetProperty(ref _selectedDate, value); }
        }
        private int _selectedHour;
        public int SelectedHour
        {
            get { return _selectedHour; }
            set { SetProperty(ref _selectedHour, value); }
        }
        private int _selectedMinute;
        public int SelectedMinute
        {
            get { return _selectedMinute; }
            set { SetProperty(ref _selectedMinute, value); }
        }
        public ObservableCollection<int> HourList { get; } = new ObservableCollection<int>(Enumerable.Range(0, 24));
        public ObservableCollection<int> MinuteList { get; } = new ObservableCollection<int>(Enumerable.Range(0, 60));

        private string _referenceNumber;
        public string ReferenceNumber
        {
            get { return _referenceNumber; }
            set { SetProperty(ref _referenceNumber, value); }
        }
        private string _note;
        public string Note
        {
            get { return _note; }
            set { SetProperty(ref _note, value); }
        }

        private DelegateCommand _openCalendarCommand;
        public DelegateCommand OpenCalendarCommand => _openCalendarCommand ?? (_openCalendarCommand = new DelegateCommand(OnOpenCalendar));

        private DelegateCommand _clearCalendarCommand;
        public DelegateCommand ClearCalendarCommand => _clearCalendarCommand ?? (_clearCalendarCommand = new DelegateCommand(() =>
        {
            SelectedDate = "";
        }));

        public bool IsPromptPay => SelectedChannel != null && SelectedChannel.PayType == (int)PaymentType.QRCode;
        /// <summary>
        /// QR code counts as a bank channel, so it shares the bank-account picker but draws from
        /// the PromptPay account list.
        /// </summary>
        public bool IsBankChannel => IsPromptPay || (SelectedChannel != null && SelectedChannel.PayType == (int)PaymentType.Transfer);
        public bool IsOnline => SelectedChannel != null && SelectedChannel.PayType == (int)PaymentType.Online;

        private List<BankAccount> _bankAccountList = new List<BankAccount>();
        public List<BankAccount> BankAccountList
        {
            get { return _bankAccountList; }
            set { SetProperty(ref _bankAccountList, value); }
        }
        /// <summary>
        /// Filled from the dialog parameters; LoadBankAccounts exposes one of the two through
        /// BankAccountList, depending on the channel.
        /// </summary>
        private List<BankAccount> _transferAccounts = new List<BankAccount>();
        private List<BankAccount> _promptPayAccounts = new List<BankAccount>();
        public List<OnlinePayment> OnlinePaymentList { get; private set; } = new List<OnlinePayment>();

        private BankAccount _selectedBankAccount;
        public BankAccount SelectedBankAccount
        {
            get { return _selectedBankAccount; }
            set { SetProperty(ref _selectedBankAccount, value); }
        }
        private OnlinePayment _selectedOnlinePayment;
        public OnlinePayment SelectedOnlinePayment
        {
            get { return _selectedOnlinePayment; }
            set { SetProperty(ref _selectedOnlinePayment, value); }
        }

        private double _amount;
        public double Amount
        {
            get { return _amount; }
            set
            {
                // Amount drives three derived display properties, so their change events are
                // raised here; SaveCommand re-evaluates through ObservesProperty.
                if (!SetProperty(ref _amount, value)) return;
                RaisePropertyChanged(nameof(AmountText));
                RaisePropertyChanged(nameof(IsOverRemaining));
                RaisePropertyChanged(nameof(OverRemainingText));
            }
        }
        public string AmountText => Utility.Instance.DisplayExactCurrency(Amount, _decimals);
        /// <summary>
        /// An amount equal to the remaining sum is allowed: with 100 remaining, 100 passes and
        /// 100.01 is over.
        /// </summary>
        public bool IsOverRemaining => Amount > _remaining;
        public string OverRemainingText => string.Format("RefundOverRemaining".Translate(), Utility.Instance.DisplayExactCurrency(_remaining, _decimals));

        private DelegateCommand _enterAmountCommand;
        public DelegateCommand EnterAmountCommand => _enterAmountCommand ?? (_enterAmountCommand = new DelegateCommand(OnEnterAmount));

        private DelegateCommand _saveCommand;
        /// <summary>
        /// CanSave is re-checked whenever one of the five observed properties changes;
        /// IsOverRemaining needs no entry of its own because it depends only on Amount.
        /// </summary>
        public DelegateCommand SaveCommand => _saveCommand ??
            (_saveCommand = new DelegateCommand(OnSave, CanSave)
                .ObservesProperty(() => Amount)
                .ObservesProperty(() => SelectedChannel)
                .ObservesProperty(() => SelectedBankAccount)
                .ObservesProperty(() => SelectedOnlinePayment)
                .ObservesProperty(() => SelectedDate));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand => _cancelCommand ??
            (_cancelCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }));

        public event Action<IDialogResult> RequestClose;

        public RefundAddChannelDialogViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }

        public bool CanCloseDialog() => true;
        public void OnDialogClosed() { }

        /// <summary>
        /// Order matters here: the account lists and _preferredBankId are stored before
        /// SelectedChannel is set, because its setter calls LoadBankAccounts, which reads them.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            var shopSetting = parameters.GetValue<Shop>("ShopSetting");
            _decimals = parameters.GetValue<int>("Decimals");
            _remaining = parameters.GetValue<double>("Remaining");
            _isZeroAllowed = parameters.GetValue<bool>("IsZeroAllowed");
            _preferredBankId = parameters.GetValue<string>("PreferredBankId");
            _transferAccounts = parameters.GetValue<List<BankAccount>>("BankAccounts");
            _promptPayAccounts = parameters.GetValue<List<BankAccount>>("PromptPayAccounts");
            OnlinePaymentList = parameters.GetValue<List<OnlinePayment>>("OnlinePayments");

            // Options are added in a fixed order (cash, transfer, QR code, online), each only when
            // it has something to use, and the first becomes the default channel.
            var options = new List<ChannelOption>();
            if (parameters.GetValue<bool>("IsCashAvailable"))
            {
                options.Add(NewOption(PaymentType.Cash, shopSetting));
            }
            // Count is read on each supplied list, so the caller is expected to pass all three
            // lists.
            if (_transferAccounts.Count > 0)
            {
                options.Add(NewOption(PaymentType.Transfer, shopSetting));
            }
            if (_promptPayAccounts.Count > 0)
            {
                options.Add(NewOption(PaymentType.QRCode, shopSetting));
            }
            if (OnlinePaymentList.Count > 0)
            {
                options.Add(NewOption(PaymentType.Online, shopSetting));
            }
            ChannelOptions = options;
            RaisePropertyChanged(nameof(ChannelOptions));
            RaisePropertyChanged(nameof(OnlinePaymentList));

            // เลือกค่าเริ่มต้น
            string onlineId = parameters.GetValue<string>("PreferredOnlineId");
            // Falls back to the first online payment when no id matches; with an empty list it
            // stays null, and the online channel is not offered in that case.
            SelectedOnlinePayment = OnlinePaymentList.FirstOrDefault(o => o._id == onlineId)
                                    ?? OnlinePaymentList.FirstOrDefault();
            SelectedChannel = ChannelOptions.FirstOrDefault();
            // Starts at the full remaining amount, which always passes the over-remaining check.
            Amount = _remaining;

            // The time pickers start at the current hour and minute, so 14:05 gives 14 and 5.
            DateTime now = DateTime.Now;
            SelectedDate = Utility.Instance.GetDateTimeCurrent();
            SelectedHour = now.Hour;
            SelectedMinute = now.Minute;
        }

        private void OnOpenCalendar()
        {
            // An empty date, as left by ClearCalendarCommand, opens the calendar at today instead.
            DateTime current = !string.IsNullOrWhiteSpace(SelectedDate)
                ? Convert.ToDateTime(SelectedDate)
                : Convert.ToDateTime(Utility.Instance.GetDateTimeCurrent());
            var p = new DialogParameters();
            p.Add("CurrentDate", current);
            _dialogService.ShowDialogSafe("CalendarView", p, r =>
            {
                // Cancelling the calendar leaves the current date unchanged.
                if (r.Result != ButtonResult.OK) return;
                SelectedDate = Utility.Instance.GetDateTimeCurrent(r.Parameters.GetValue<DateTime>("CurrentDate"));
            });
        }

        private void LoadBankAccounts()
        {
            // For cash and online, the early return keeps whatever bank list and selection were
            // already there; OnSave reads them only for bank channels.
            if (!IsBankChannel) return;
            BankAccountList = IsPromptPay ? _promptPayAccounts : _transferAccounts;
            // Picks the preferred id first, then the account flagged as default, then the first
            // account; an empty list leaves the selection null, which blocks saving.
            var preferred = BankAccountList.FirstOrDefault(b => b._id == _preferredBankId)
                            ?? BankAccountList.FirstOrDefault(b => b.is_default)
                            ?? BankAccountList.FirstOrDefault();
            SelectedBankAccount = preferred;
        }

        private static ChannelOption NewOption(PaymentType type, Shop shop)
        {
            // Builds a throwaway segment only so that GetPaymentTypeName can produce the channel
            // title.
            var segment = new SegmentDetail { pay_type = (int)type };
            return new ChannelOption
            {
                PayType = (int)type,
                Title = Utility.Instance.GetPaymentTypeName(segment, shop, false)
            };
        }

        private void OnEnterAmount()
        {
            var p = new DialogParameters();
            p.Add("Title", SelectedChannel != null ? SelectedChannel.Title : Title);
            // Invariant culture keeps a dot as the decimal separator in the text handed to the
            // numpad.
            p.Add("ValueNumpad", Amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            p.Add("NumpadType", NumpadType.Price);
            _dialogService.ShowDialogSafe("NumpadView", p, r =>
            {
                if (r.Result != ButtonResult.OK) return;
                // The entered value is rounded to the given decimals before it reaches Amount and
                // the over-remaining check.
                Amount = RefundChannelBuilder.RoundPrice(r.Parameters.GetValue<double>("ValueNumpad"), _decimals);
            });
        }

        private bool CanSave()
        {
            // Checks run in order, starting with these two: a channel must be chosen and the
            // amount must not exceed what remains.
            if (SelectedChannel == null || IsOverRemaining) return false;
            // Zero or negative amounts pass only when the caller allowed zero.
            if (Amount <= 0 && !_isZeroAllowed) return false;
            // Non-cash channels need a date, so clearing it disables saving.
            if (HasManualDetails && string.IsNullOrWhiteSpace(SelectedDate)) return false;
            // Bank channels then need an account and online channels a payment entry; cash needs
            // nothing more.
            if (IsBankChannel) return SelectedBankAccount != null;
            if (IsOnline) return SelectedOnlinePayment != null;
            return true;
        }

        private void OnSave()
        {
            var segment = new SegmentDetail { pay_type = SelectedChannel.PayType };
            if (IsBankChannel)
            {
                segment.bank_id = SelectedBankAccount._id;
                // Copies four fields of the chosen account into the segment's bank detail.
                segment.bank_detail = new BankDetail
                {
                    _id = SelectedBankAccount._id,
                    account_number = SelectedBankAccount.account_number,
                    bank_id = SelectedBankAccount.bank_id,
                    prompt_pay_number = SelectedBankAccount.prompt_pay_number
                };
            }
            else if (IsOnline)
            {
                segment.online_pay_id = SelectedOnlinePayment._id;
                segment.online_pay_detail = SelectedOnlinePayment;
            }

            if (HasManualDetails)
            {
                // DateTime.Parse reads SelectedDate with the current culture.
                DateTime selectedDate = DateTime.Parse(SelectedDate);
                // Keeps only the date part of SelectedDate, then subtracts seven hours from the
                // picked hour: 14:30 becomes 07:30 the same day, and 03:00 becomes 20:00 the day
                // before.
                var dateTime = selectedDate.Date.AddHours(SelectedHour - 7).AddMinutes(SelectedMinute);
                // Formatted with en-US culture as year-month-day, a T, time with milliseconds and
                // a trailing literal Z.
                segment.timestamp = dateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", new CultureInfo("en-US"));
                segment.reference_number = ReferenceNumber;
                segment.note = Note;
            }

            // The caller receives the segment under "Segment" and the amount under "Price", with
            // the amount kept outside the segment.
            var result = new DialogParameters();
            result.Add("Segment", segment);
            result.Add("Price", Amount);
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, result));
        }
    }
}
