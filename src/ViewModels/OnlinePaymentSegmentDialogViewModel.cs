/*
 * Drives a dialog that records one online payment toward a bill. The amount comes from an
 * on-screen or keyboard numpad, and the user also picks a payment method, date, hour, minute, a
 * reference number and a note. Whenever NetTotal is above zero, the amount entered is capped at
 * NetTotal minus AllocatedAmount. The caller passes the list, the preselected method, the totals
 * and any existing SegmentDetail in OnDialogOpened, which must run before input. On confirm, the
 * result is returned as a SegmentDetail through RequestClose with ButtonResult.OK.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Services.Dialogs;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Prism dialog view model; the amount is kept as a text string so partial input such as "12."
    /// can be shown while typing.
    /// </summary>
    public class OnlinePaymentSegmentDialogViewModel : Prism.Mvvm.BindableBase, IDialogAware
    {
        private readonly IDialogService _dialogService;

        private string _title = "";
        private OnlinePayment _selectedOnlinePayment;
        private ObservableCollection<OnlinePayment> _onlinePaymentList = new ObservableCollection<OnlinePayment>();
        /// <summary>
        /// Raw numpad text, always written with '.' as the decimal separator and parsed with the
        /// invariant culture; "0" means nothing entered yet.
        /// </summary>
        private string _valueNumpad = "0";
        private string _displayNumber = "0";
        private string _referenceNumber = "";
        private string _note = "";
        /// <summary>
        /// Date text produced by Utility.GetDateTimeCurrent and read back with DateTime parsing;
        /// empty means "use now" in OnConfirm and OnOpenCalendar.
        /// </summary>
        private string _selectedDate;
        private ObservableCollection<int> _hourList;
        private int _selectedHour;
        private ObservableCollection<int> _minuteList;
        private int _selectedMinute;
        private double _netTotal;
        private double _allocatedAmount;
        private bool _isExceedLimit;

        public OnlinePaymentSegmentDialogViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;
            // Hours 0–23 and minutes 0–59 fill the time pickers.
            HourList = new ObservableCollection<int>(Enumerable.Range(0, 24).ToList());
            MinuteList = new ObservableCollection<int>(Enumerable.Range(0, 60).ToList());
        }

        #region === Properties ===

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public ObservableCollection<OnlinePayment> OnlinePaymentList
        {
            get => _onlinePaymentList;
            set => SetProperty(ref _onlinePaymentList, value);
        }

        public OnlinePayment SelectedOnlinePayment
        {
            get => _selectedOnlinePayment;
            set
            {
                // The Confirm button needs a selected method, so its enabled state is refreshed
                // here.
                SetProperty(ref _selectedOnlinePayment, value);
                ConfirmCommand.RaiseCanExecuteChanged();
            }
        }

        public string ValueNumpad
        {
            get => _valueNumpad;
            set
            {
                // Remaining amount and Confirm both depend on the entered value, so both are
                // refreshed on every change.
                SetProperty(ref _valueNumpad, value);
                RaisePropertyChanged(nameof(RemainingAmountDisplay));
                ConfirmCommand.RaiseCanExecuteChanged();
            }
        }

        public string DisplayNumber
        {
            get => _displayNumber;
            set => SetProperty(ref _displayNumber, value);
        }

        public string ReferenceNumber
        {
            get => _referenceNumber;
            set => SetProperty(ref _referenceNumber, value);
        }

        public string Note
        {
            get => _note;
            set => SetProperty(ref _note, value);
        }

        public string SelectedDate
        {
            get => _selectedDate;
            set => SetProperty(ref _selectedDate, value);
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

        public double NetTotal
        {
            get => _netTotal;
            set
            {
                // Changing either total moves the cap, so every dependent display and both guarded
                // commands must be re-evaluated.
                SetProperty(ref _netTotal, value);
                InvalidateAmountConstraints();
            }
        }

        public double AllocatedAmount
        {
            get => _allocatedAmount;
            set
            {
                SetProperty(ref _allocatedAmount, value);
                InvalidateAmountConstraints();
            }
        }

        /// <summary>
        /// Central refresh used by the NetTotal and AllocatedAmount setters; the computed
        /// properties below have no backing fields and update only when notified here.
        /// </summary>
        private void InvalidateAmountConstraints()
        {
            RaisePropertyChanged(nameof(MaxAmount));
            RaisePropertyChanged(nameof(RemainingAmountDisplay));
            RaisePropertyChanged(nameof(ShowRemaining));
            RaisePropertyChanged(nameof(LimitWarningMessage));
            FillRemainingCommand.RaiseCanExecuteChanged();
            ConfirmCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Can be negative when more is already allocated than the total, e.g. 100 − 120 = −20.
        /// </summary>
        public double MaxAmount => NetTotal - AllocatedAmount;

        /// <summary>
        /// Cap used when writing a value back into the numpad: rounded to two decimals and floored
        /// at zero, so −20 becomes 0 and 59.999 becomes 60.
        /// </summary>
        private double ClampedMaxAmount()
        {
            var max = Math.Round(MaxAmount, 2);
            return max < 0 ? 0 : max;
        }

        /// <summary>
        /// A NetTotal of zero or less turns off the cap entirely, so any positive amount is
        /// accepted and the remaining figure is hidden.
        /// </summary>
        private bool IsAmountLimited => NetTotal > 0;

        public bool ShowRemaining => IsAmountLimited;

        public string RemainingAmountDisplay
        {
            get
            {
                // Unparsable text leaves entered at 0. Example: MaxAmount 60 with "25" entered
                // shows 35; with "70" entered the result is floored to 0 rather than shown
                // negative.
                double.TryParse(ValueNumpad, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var entered);
                var remaining = MaxAmount - entered;
                if (remaining < 0) remaining = 0;
                return Utility.Instance.DisplayCurrencyType(remaining, DisplayCurrencyType.symbol);
            }
        }

        public bool IsExceedLimit
        {
            get => _isExceedLimit;
            set => SetProperty(ref _isExceedLimit, value);
        }

        public string LimitWarningMessage
        {
            get
            {
                // Shows the cap floored at zero, but unlike ClampedMaxAmount it is not rounded
                // before formatting.
                var max = MaxAmount < 0 ? 0 : MaxAmount;
                return "AmountExceedLimitMax".Translate() + " " + Utility.Instance.DisplayCurrencyType(max, DisplayCurrencyType.symbol);
            }
        }

        #endregion

        #region === Commands ===

        /// <summary>
        /// Each command is created lazily on first access and then reused, so
        /// RaiseCanExecuteChanged always reaches the instance the view is bound to.
        /// </summary>
        private DelegateCommand<string> _clickNumpadCommand;
        public DelegateCommand<string> ClickNumpadCommand =>
            _clickNumpadCommand ?? (_clickNumpadCommand = new DelegateCommand<string>(OnClickNumpad));

        private DelegateCommand _removeNumpadCommand;
        public DelegateCommand RemoveNumpadCommand =>
            _removeNumpadCommand ?? (_removeNumpadCommand = new DelegateCommand(OnRemoveNumpad));

        private DelegateCommand _clearNumpadCommand;
        public DelegateCommand ClearNumpadCommand =>
            _clearNumpadCommand ?? (_clearNumpadCommand = new DelegateCommand(OnClearNumpad));

        private DelegateCommand _fillRemainingCommand;
        public DelegateCommand FillRemainingCommand =>
            _fillRemainingCommand ?? (_fillRemainingCommand = new DelegateCommand(OnFillRemaining, CanFillRemaining));

        private DelegateCommand _openCalendarCommand;
        public DelegateCommand OpenCalendarCommand =>
            _openCalendarCommand ?? (_openCalendarCommand = new DelegateCommand(OnOpenCalendar));

        private DelegateCommand _clearCalendarCommand;
        public DelegateCommand ClearCalendarCommand =>
            _clearCalendarCommand ?? (_clearCalendarCommand = new DelegateCommand(OnClearCalendar));

        private DelegateCommand _confirmCommand;
        public DelegateCommand ConfirmCommand =>
            _confirmCommand ?? (_confirmCommand = new DelegateCommand(OnConfirm, CanConfirm));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        private DelegateCommand<KeyEventArgs> _keyDownEventCommand;
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand =>
            _keyDownEventCommand ?? (_keyDownEventCommand = new DelegateCommand<KeyEventArgs>(OnKeyDown));

        /// <summary>
        /// Confirm requires a chosen method, a parsable amount above zero and an amount within the
        /// cap, e.g. "0", "0." or empty text keep it disabled.
        /// </summary>
        private bool CanConfirm()
        {
            return SelectedOnlinePayment != null
                && double.TryParse(ValueNumpad, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var amount) && amount > 0
                && !ExceedsMax(amount);
        }

        /// <summary>
        /// The 0.0001 tolerance keeps an amount equal to the cap from being rejected because of
        /// floating‑point error in NetTotal − AllocatedAmount.
        /// </summary>
        private bool ExceedsMax(double amount)
        {
            if (!IsAmountLimited) return false;
            return amount > MaxAmount + 0.0001;
        }

        #endregion

        #region === Command Methods ===

        /// <summary>
        /// Builds a candidate string from the key and accepts it only if it does not exceed the
        /// cap. Example: cap 60, value "6", key "5" gives candidate "65", which exceeds 60, so the
        /// value becomes "60" and IsExceedLimit is set.
        /// </summary>
        private void OnClickNumpad(string keyContent)
        {
            if (string.IsNullOrWhiteSpace(keyContent)) return;

            var candidate = ValueNumpad;
            // Once the text is longer than nine characters, further keys leave the candidate
            // unchanged, though the cap check below still runs.
            if (ValueNumpad.Length <= 9)
            {
                if (!keyContent.Equals("."))
                {
                    // A leading zero or the "0.00" placeholder is replaced rather than appended
                    // to, so "0" then "7" gives "7", not "07".
                    if (ValueNumpad.Equals("0") || ValueNumpad.Equals("0.00"))
                    {
                        candidate = keyContent;
                    }
                    else if (CheckLengthDecimalLessTwoDigit())
                    {
                        candidate = ValueNumpad + keyContent;
                    }
                }
                else
                {
                    // A second decimal point is ignored.
                    if (!ValueNumpad.Contains("."))
                    {
                        candidate = ValueNumpad + ".";
                    }
                }
            }

            // If the candidate cannot be parsed, it is accepted as is with no cap check.
            if (double.TryParse(candidate, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var candidateAmount) && ExceedsMax(candidateAmount))
            {
                IsExceedLimit = true;
                ValueNumpad = ClampedMaxAmount().ToString(CultureInfo.InvariantCulture);
                DisplayNumber = ValueNumpad;
                return;
            }

            IsExceedLimit = false;
            ValueNumpad = candidate;
            DisplayNumber = ValueNumpad;
        }

        /// <summary>
        /// Backspace. With two decimals, "12.34" simply becomes "12.3". Otherwise the last
        /// character is dropped and the rest is reparsed, so "5" becomes "0", "12." becomes "12",
        /// and "12.3" also becomes "12" because the trailing point disappears in the parse.
        /// </summary>
        private void OnRemoveNumpad()
        {
            IsExceedLimit = false;
            if (!CheckLengthDecimalLessTwoDigit())
            {
                // Guards against calling Remove on an empty string, which would throw.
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
                var value = ValueNumpad.Remove(ValueNumpad.Length - 1);
                ValueNumpad = value.Length == 0 ? "0" : double.Parse(value, CultureInfo.InvariantCulture).ToString();
            }
            DisplayNumber = ValueNumpad;
        }

        private void OnClearNumpad()
        {
            IsExceedLimit = false;
            ValueNumpad = "0";
            DisplayNumber = ValueNumpad;
        }

        /// <summary>
        /// Keyboard shortcuts for the numpad, wired from the view's key‑down event.
        /// </summary>
        private void OnKeyDown(KeyEventArgs e)
        {
            if (e == null) return;

            // Enter is handled before the TextBox check, so it also confirms while the reference
            // or note field has focus, and only when CanConfirm passes.
            if (e.Key == Key.Return)
            {
                if (ConfirmCommand.CanExecute()) ConfirmCommand.Execute();
                e.Handled = true;
                return;
            }

            // Let real text inputs handle their own keys.
            if (e.OriginalSource is System.Windows.Controls.TextBox) return;

            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                OnRemoveNumpad();
                e.Handled = true;
                return;
            }

            // Only digit keys and '.' are forwarded to the numpad; any other character leaves the
            // event unhandled.
            var ch = InputKey.GetCharFromKey(e.Key);
            switch (ch)
            {
                case var digit when digit >= '0' && digit <= '9':
                case '.':
                    OnClickNumpad(ch.ToString());
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Disabled when there is no cap or nothing is left to allocate.
        /// </summary>
        private bool CanFillRemaining() => IsAmountLimited && MaxAmount > 0.0001;

        private void OnFillRemaining()
        {
            IsExceedLimit = false;
            ValueNumpad = ClampedMaxAmount().ToString(CultureInfo.InvariantCulture);
            DisplayNumber = ValueNumpad;
        }

        /// <summary>
        /// Returns false only when there is a fractional part of two or more digits; empty text and
        /// values without a point return true.
        /// </summary>
        private bool CheckLengthDecimalLessTwoDigit()
        {
            if (string.IsNullOrWhiteSpace(ValueNumpad)) return true;
            var result = ValueNumpad.Split('.').ToList();
            return !(result.Count > 1 && result[1].Length >= 2);
        }

        /// <summary>
        /// Opens the calendar at the currently selected date, or at today when none is set, and
        /// stores the chosen date only if the user presses OK.
        /// </summary>
        private void OnOpenCalendar()
        {
            try
            {
                var selectedDatetime = !string.IsNullOrWhiteSpace(SelectedDate)
                    ? SelectedDate
                    : Utility.Instance.GetDateTimeCurrent();

                // Any exception here, such as an unparsable SelectedDate, is swallowed and the
                // calendar simply does not open.
                var currentDate = Convert.ToDateTime(selectedDatetime);
                var dialogParameters = new DialogParameters { { "CurrentDate", currentDate } };

                _dialogService.ShowDialogSafe("CalendarView", dialogParameters, result =>
                {
                    if (result.Result == ButtonResult.OK)
                    {
                        var date = result.Parameters.GetValue<DateTime>("CurrentDate");
                        SelectedDate = Utility.Instance.GetDateTimeCurrent(date);
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        private void OnClearCalendar()
        {
            SelectedDate = "";
        }

        /// <summary>
        /// Builds the timestamp from the date part of SelectedDate plus the picked hour and minute,
        /// then shifts it by −7 hours before formatting with a trailing Z. Example: hour 9, minute
        /// 15 gives 02:15 on the same day; hour 3 gives 20:00 on the previous day.
        /// </summary>
        private void OnConfirm()
        {
            var selectedDatetime = !string.IsNullOrWhiteSpace(SelectedDate)
                ? SelectedDate
                : Utility.Instance.GetDateTimeCurrent();

            var datetime = DateTime.Parse(selectedDatetime);

            // Formatting and reparsing as yyyy-MM-dd drops any time of day held in SelectedDate,
            // so only the pickers set the hour and minute.
            var selectedDate = datetime.ToString("yyyy-MM-dd");
            datetime = DateTime.Parse(selectedDate);
            datetime = datetime.AddHours(SelectedHour - 7);
            datetime = datetime.AddMinutes(SelectedMinute);
            var datetimeString = datetime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));

            var detail = new SegmentDetail
            {
                pay_type = (int)PaymentType.Online,
                price = double.Parse(ValueNumpad, CultureInfo.InvariantCulture),
                timestamp = datetimeString,
                reference_number = ReferenceNumber,
                note = Note,
                online_pay_id = SelectedOnlinePayment._id,
                online_pay_detail = SelectedOnlinePayment,
                new_total_paid = NetTotal
            };

            var parameters = new DialogParameters { { "SegmentDetail", detail } };
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        #endregion

        #region === IDialogAware ===

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Parameters are read in a fixed order: the list first so the preselection can be matched
        /// against it, then the totals, then defaults for date and time, and finally an existing
        /// SegmentDetail that may override those defaults.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.ContainsKey("OnlinePaymentList"))
            {
                var list = parameters.GetValue<System.Collections.Generic.List<OnlinePayment>>("OnlinePaymentList");
                // A missing or null list produces an empty collection rather than a null one.
                OnlinePaymentList = new ObservableCollection<OnlinePayment>(list ?? new System.Collections.Generic.List<OnlinePayment>());
            }

            if (parameters.ContainsKey("SelectedOnlinePayment"))
            {
                var preselected = parameters.GetValue<OnlinePayment>("SelectedOnlinePayment");
                if (preselected != null)
                {
                    // Uses the list's own instance when one has the same _id so the picker shows
                    // it as selected; otherwise the passed object is used.
                    SelectedOnlinePayment = OnlinePaymentList
                        .FirstOrDefault(p => p._id == preselected._id) ?? preselected;
                }
            }

            if (parameters.ContainsKey("NetTotal"))
            {
                NetTotal = parameters.GetValue<double>("NetTotal");
                RaisePropertyChanged(nameof(MaxAmount));
                RaisePropertyChanged(nameof(LimitWarningMessage));
            }

            if (parameters.ContainsKey("AllocatedAmount"))
            {
                AllocatedAmount = parameters.GetValue<double>("AllocatedAmount");
            }

            // Date, hour and minute default to now on every open.
            SelectedDate = Utility.Instance.GetDateTimeCurrent();
            SelectedHour = int.Parse(DateTime.Now.ToString("HH"));
            SelectedMinute = int.Parse(DateTime.Now.ToString("mm"));

            if (parameters.ContainsKey("SegmentDetail"))
            {
                var detail = parameters.GetValue<SegmentDetail>("SegmentDetail");
                if (detail != null)
                {
                    // When editing an existing detail, the reference, note and time are restored
                    // but the amount is reset to "0".
                    ValueNumpad = "0";
                    DisplayNumber = ValueNumpad;
                    ReferenceNumber = detail.reference_number ?? "";
                    Note = detail.note ?? "";

                    if (!string.IsNullOrWhiteSpace(detail.timestamp) &&
                        DateTime.TryParse(detail.timestamp, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal, out var utcValue))
                    {
                        // Adding 7 hours reverses the −7‑hour shift applied in OnConfirm, so the
                        // pickers show the same hour and minute that were saved.
                        var localValue = utcValue.AddHours(7);
                        SelectedDate = Utility.Instance.GetDateTimeCurrent(localValue);
                        SelectedHour = localValue.Hour;
                        SelectedMinute = localValue.Minute;
                    }
                }
            }

            // Re-evaluates Confirm after all parameters are applied, since the selection and
            // totals may have arrived in either order.
            ConfirmCommand.RaiseCanExecuteChanged();
        }

        #endregion
    }
}
