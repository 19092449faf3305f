/*
 * Backs a Prism dialog that collects a number, or free text, from an on-screen keypad and the
 * keyboard. OnDialogOpened reads the dialog parameters to pick a NumpadType, labels and flags,
 * then seeds ValueNumpad from the initial DisplayNumber. Each key edits ValueNumpad as text under
 * per-type decimal rules, and each edit is copied into DisplayNumber for the view. Saving parses
 * DisplayNumber into a double and returns it together with the raw text. SafeRequestClose passes
 * on only the first close request. hasUserClickedAnyThing is cleared on open so that the first key
 * replaces the seeded value instead of appending to it.
 */
using solbeto.Model.Enum;
using solbeto.Extensions;
using solbeto.Helper;
using Microsoft.AppCenter.Analytics;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace solbeto.ViewModels
{
    public class NumpadViewModel : BindableBase, IDialogAware
    {
        private IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private string _title = "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// False after each open. The first digit typed replaces the seeded value, and later digits
        /// append. In OnClickPrice it decides whether an amount replaces the value or is added to
        /// it.
        /// </summary>
        private bool hasUserClickedAnyThing = false;
        private bool _isObfuscated = false;
        public bool IsObfuscated
        {
            get { return _isObfuscated; }
            set { SetProperty(ref _isObfuscated, value); }
        }

        private bool _isTextMode = false;
        public bool IsTextMode
        {
            get { return _isTextMode; }
            set { SetProperty(ref _isTextMode, value); }
        }

        private NumpadType _numpadType;
        public NumpadType NumpadType
        {
            get { return _numpadType; }
            set { SetProperty(ref _numpadType, value); }
        }

        // เปลี่ยน DisplayNumber เป็นค่า default เป็น "0"
        private string _displayNumber = "0";
        public string DisplayNumber
        {
            get { return _displayNumber; }
            set { SetProperty(ref _displayNumber, value); }
        }

        private string _valueNumpad;
        /// <summary>
        /// Working text edited by every key. For CustomerAmount the setter relabels the save button
        /// from the parsed value: "0" gives SpecifyCustomerAmount and "150" gives DialogOkBtn. Text
        /// that does not parse leaves the label as it was.
        /// </summary>
        public string ValueNumpad
        {
            get { return _valueNumpad; }
            set
            {
                SetProperty(ref _valueNumpad, value);

                if (NumpadType == NumpadType.CustomerAmount && double.TryParse(value, out double price))
                {
                    if (price > 0)
                        SaveButtonTitle = StringExtenstions.Translate("DialogOkBtn");
                    else
                        SaveButtonTitle = StringExtenstions.Translate("SpecifyCustomerAmount");
                }
            }
        }

        private bool _isHidePriceLayout = false;
        public bool isHidePriceLayout
        {
            get { return _isHidePriceLayout; }
            set { SetProperty(ref _isHidePriceLayout, value); }
        }

        private bool _isShowCashCountingMachinButton = false;
        public bool isShowCashCountingMachinButton
        {
            get { return _isShowCashCountingMachinButton; }
            set { SetProperty(ref _isShowCashCountingMachinButton, value); }
        }

        private bool _isHideDecimalButton = false;
        public bool isHideDecimalButton
        {
            get { return _isHideDecimalButton; }
            set { SetProperty(ref _isHideDecimalButton, value); }
        }

        private bool _isKioskMode = false;
        public bool isKioskMode
        {
            get { return _isKioskMode; }
            set { SetProperty(ref _isKioskMode, value); }
        }

        private double _totalPaid;
        public double TotalPaid
        {
            get { return _totalPaid; }
            set { SetProperty(ref _totalPaid, value); }
        }

        private bool _isEnableQTYDecimal = false;
        public bool isEnableQTYDecimal
        {
            get { return _isEnableQTYDecimal; }
            set { SetProperty(ref _isEnableQTYDecimal, value); }
        }

        private string _mode = "Normal";
        /// <summary>
        /// Only "SellOnCredit" changes behaviour here, in OnExtraNumpad.
        /// </summary>
        public string Mode
        {
            get { return _mode; }
            set { SetProperty(ref _mode, value); }
        }

        private string _balance;
        public string Balance
        {
            get { return _balance; }
            set { SetProperty(ref _balance, value); }
        }

        public DelegateCommand SaveDiscountToProductCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand<string> ClickNumpadCommand { get; private set; }
        public DelegateCommand RemoveNumpadCommand { get; private set; }
        public DelegateCommand ClearNumpadCommand { get; private set; }
        public DelegateCommand ExtraNumpadCommand { get; private set; }
        public DelegateCommand OpenCashCounterCommand { get; private set; }
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand { get; private set; }
        public DelegateCommand<string> ClickPriceCommand { get; private set; }

        private DelegateCommand _closeDialogCommand;
        /// <summary>
        /// Created on first use. It raises RequestClose directly rather than through
        /// SafeRequestClose, so _isClosingDialog is neither checked nor set.
        /// </summary>
        public DelegateCommand CloseDialogCommand =>
            _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(ExecuteCloseDialogCommand));

        void ExecuteCloseDialogCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Starting label for the save button. OnDialogOpened and the ValueNumpad setter overwrite
        /// it for several numpad types, or when CustomSaveButtonTitle is passed.
        /// </summary>
        private string _saveButtonTitle = "ตกลง";

        public NumpadViewModel(IEventAggregator ea, IDialogService dialogService)
        {
            _ea = ea;
            SaveDiscountToProductCommand = new DelegateCommand(OnSaveDiscountToProduct);
            CancelCommand = new DelegateCommand(OnCancel);
            ClickNumpadCommand = new DelegateCommand<string>(OnClickNumpad);
            ClickPriceCommand = new DelegateCommand<string>(OnClickPrice);
            RemoveNumpadCommand = new DelegateCommand(OnRemoveNumpad);
            ClearNumpadCommand = new DelegateCommand(OnClearNumpad);
            ExtraNumpadCommand = new DelegateCommand(OnExtraNumpad);
            OpenCashCounterCommand = new DelegateCommand(OnOpenCashCounter);
            KeyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler);
            _dialogService = dialogService;
        }

        /// <summary>
        /// Opens the cash-count dialog with its get-total button shown. On OK, the returned
        /// PcsCount is written into both DisplayNumber and ValueNumpad and saved at once, which
        /// closes this dialog too. Any other result cancels this dialog.
        /// </summary>
        void OnOpenCashCounter()
        {
            var param = new DialogParameters
            {
                { "title", StringExtenstions.Translate("CashCountingMachine") ?? "" },
                { "ShowGetTotalButton", true }
            };

            _dialogService.ShowDialogSafe(
                "CashCountDialogView",
                param,
                r => 
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        double pcsCount = r.Parameters.GetValue<double>("PcsCount");
                        DisplayNumber = pcsCount.ToString();
                        ValueNumpad = pcsCount.ToString();
                        OnSaveDiscountToProduct();
                    }
                    else
                    {
                        OnCancel();
                    }
                }
            );
        }

        /// <summary>
        /// Back and Delete remove one character. Every other key is mapped to a character, and only
        /// digits and '.' are forwarded, so Enter, Escape and letters do nothing here.
        /// </summary>
        void KeyDownEventHandler(KeyEventArgs e)
        {
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                OnRemoveNumpad();
                return;
            }

            char spKey = InputKey.GetCharFromKey(e.Key);
            switch (spKey)
            {
                case '.':
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    OnClickNumpad(InputKey.GetCharFromKey(e.Key).ToString());
                    break;
            }
        }

        /// <summary>
        /// Swaps DisplayNumber to a placeholder and restores it after 30 ms. Because SetProperty
        /// notifies only on a real change, this makes bound views receive a notification even when
        /// the restored value equals the old one. A change made to DisplayNumber inside those 30 ms
        /// is overwritten by the restore.
        /// </summary>
        async void ResetDisplayNumber()
        {
            var currentDisplayNumber = DisplayNumber;
            DisplayNumber = "00000000000";
            await Task.Delay(30);
            DisplayNumber = currentDisplayNumber;
        }

        /// <summary>
        /// Returns the parsed DisplayNumber as "ValueNumpad" and its text as "TextNumpad". For
        /// CustomerAmount nothing happens unless ValueNumpad parses to more than zero, so the
        /// dialog stays open. For other types a parse failure is swallowed, leaving the dialog
        /// open, for example in text mode with non-numeric text.
        /// </summary>
        private void OnSaveDiscountToProduct()
        {
            if (NumpadType == NumpadType.CustomerAmount)
            {
                bool hasAmount = double.TryParse(ValueNumpad, out double amount) && amount > 0;
                if (hasAmount)
                {
                    var resultParam = new DialogParameters
                    {
                        { "ValueNumpad", double.Parse(DisplayNumber) },
                        { "TextNumpad", DisplayNumber }
                    };
                    SafeRequestClose(new DialogResult(ButtonResult.OK, resultParam));
                }
            }
            else
            {
                try
                {
                    var resultParam = new DialogParameters
                    {
                        { "ValueNumpad", double.Parse(DisplayNumber) },
                        { "TextNumpad", DisplayNumber }
                    };
                    SafeRequestClose(new DialogResult(ButtonResult.OK, resultParam));
                }
                catch (Exception)
                {
                }
            }

        }

        private void OnCancel()
        {
            SafeRequestClose(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// "Full" copies TotalPaid. Any other key is an integer amount: the first press replaces
        /// the value and later presses add to it. For example, seeded "0", then "100" gives "100",
        /// then "50" gives "150".
        /// </summary>
        void OnClickPrice(string keyContent)
        {
            if (keyContent.Equals("Full"))
            {
                ValueNumpad = TotalPaid.ToString();
            }
            else
            {
                if (hasUserClickedAnyThing)
                {
                    ValueNumpad = (double.Parse(ValueNumpad) + int.Parse(keyContent)).ToString();
                }
                else
                {
                    ValueNumpad = int.Parse(keyContent).ToString();
                }
            }

            DisplayNumber = ValueNumpad;
            hasUserClickedAnyThing = true;
        }

        /// <summary>
        /// Digits follow per-type decimal limits: Qty and DigitalScale allow three decimals, and
        /// the other types allow two. A '.' is accepted only by the types listed below and only
        /// once.
        /// </summary>
        private void OnClickNumpad(string keyContent)
        {
            if (string.IsNullOrWhiteSpace(keyContent)) return;

            // The length cap is checked before the key is added. A value of 10 characters blocks
            // further keys unless text mode is on.
            if (ValueNumpad.Length <= 9 || IsTextMode)
            {
                if (!keyContent.Equals("."))
                {
                    if (NumpadType == NumpadType.Qty || NumpadType == NumpadType.DigitalScale)
                    {
                        // The first key, or a key on a bare "0" or "0.000", replaces the value.
                        // Otherwise a digit is appended only while the decimal part is under three
                        // digits: "1.25" plus "7" gives "1.257", and a further "8" is ignored.
                        if (ValueNumpad.Equals("0") || ValueNumpad.Equals("0.000") || !hasUserClickedAnyThing) // validate to limit zero behide number of original value on numpad
                        {
                            hasUserClickedAnyThing = true;
                            ValueNumpad = keyContent; // set value that filte original value to lowerthan three digit decimal
                        }
                        else
                        {
                            if (CheckLengthDecimalLessThreeDigit())
                                ValueNumpad += keyContent;
                        }
                    }
                    else
                    {
                        if (NumpadType == NumpadType.PassCode)
                        {
                            // A passcode has no '.', so this check passes and digits simply
                            // append. The 10-character cap above is the only limit.
                            if (CheckLengthDecimalLessTwoDigit())
                            {
                                ValueNumpad += keyContent;
                            }
                        }
                        else
                        {
                            // Same replace-first rule with two decimals: "12.5" plus "3" gives
                            // "12.53", and a further "4" is ignored.
                            if (ValueNumpad.Equals("0") || ValueNumpad.Equals("0.00") || !hasUserClickedAnyThing) // validate to limit zero behide number of original value on numpad
                            {
                                hasUserClickedAnyThing = true;
                                ValueNumpad = keyContent; // set value that filte original value to lowerthan three digit decimal
                            }
                            else
                            {
                                if (CheckLengthDecimalLessTwoDigit())
                                    ValueNumpad += keyContent;
                            }
                        }
                    }
                }
                else
                {
                    // A decimal point is ignored for every other type, including Qty when
                    // isEnableQTYDecimal is false.
                    if (NumpadType == NumpadType.CustomerAmount ||
                        NumpadType == NumpadType.MemberPoint ||
                        NumpadType == NumpadType.UpdatePrice ||
                        (NumpadType == NumpadType.Qty && isEnableQTYDecimal) ||
                        NumpadType == NumpadType.DigitalScale)
                    {
                        if (NumpadType == NumpadType.DigitalScale)
                        {
                            // For DigitalScale a first '.' starts the value as "0.". For the other
                            // types a first '.' is appended to the seeded value, so "0" becomes
                            // "0.", and since "0." is not "0" the next digit appends, giving
                            // "0.5".
                            if (!hasUserClickedAnyThing || string.IsNullOrEmpty(ValueNumpad))
                            {
                                hasUserClickedAnyThing = true;
                                ValueNumpad = "0.";
                                DisplayNumber = ValueNumpad;
                                return;
                            }
                        }

                        if (!ValueNumpad.Contains("."))
                        {
                            ValueNumpad += ".";
                        }
                        hasUserClickedAnyThing = true;
                    }
                }
            }

            DisplayNumber = ValueNumpad;
        }

        private void OnRemoveNumpad()
        {
            if (NumpadType == NumpadType.PassCode && string.IsNullOrWhiteSpace(ValueNumpad))
            {
                // อย่าเติม "0" ลง PassCode เลย
                return;
            }

            // With two or more decimals the last character is dropped as plain text, for example
            // "3.25" becomes "3.2". Qty values with three decimals also take this path: "1.257"
            // becomes "1.25".
            if (!CheckLengthDecimalLessTwoDigit())
            {
                if (string.IsNullOrWhiteSpace(ValueNumpad))
                    ValueNumpad = "0";

                ValueNumpad = ValueNumpad.Remove(ValueNumpad.Length - 1);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(ValueNumpad))
                    ValueNumpad = "0";
                // Fewer than two decimals: outside passcode and text mode, the shortened text is
                // re-read as an invariant-culture double. For example, "12.0" becomes "12." and then 12, so the trailing dot
                // disappears too. "5" becomes "", which falls back to "0".
                var newValue = ValueNumpad.Remove(ValueNumpad.Length - 1);
                // Passcode and text mode keep the shortened text as it is, so leading zeros
                // survive: "0123" becomes "012".
                if (newValue.Length > 0 && (NumpadType == NumpadType.PassCode || IsTextMode))
                {
                    ValueNumpad = newValue;
                }
                else if (newValue.Length > 0 && double.TryParse(newValue, NumberStyles.Number, CultureInfo.InvariantCulture, out double dvalue))
                {
                    ValueNumpad = dvalue.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    // Nothing is left after removal: a passcode becomes empty and every other type
                    // shows "0".
                    ValueNumpad = NumpadType == NumpadType.PassCode ? "" : "0";
                }
            }
            DisplayNumber = ValueNumpad;
        }

        /// <summary>
        /// hasUserClickedAnyThing is not reset here. The next digit still replaces "0" through the
        /// equality checks in OnClickNumpad, while a passcode appends to "".
        /// </summary>
        private void OnClearNumpad()
        {
            ValueNumpad = NumpadType == NumpadType.PassCode ? "" : "0";
            DisplayNumber = ValueNumpad;
        }

        /// <summary>
        /// In SellOnCredit mode the extra key fills in the Balance string passed on open. In every
        /// other mode it clears like ClearNumpadCommand.
        /// </summary>
        private void OnExtraNumpad()
        {
            if (Mode.Equals("SellOnCredit") == true)
            {
                ValueNumpad = Balance;
                DisplayNumber = ValueNumpad;
            }
            else
            {
                OnClearNumpad();
            }
        }

        /// <summary>
        /// Looks only at the text after the first '.'. "1.25" gives true and "1.257" gives false.
        /// No dot gives true.
        /// </summary>
        bool CheckLengthDecimalLessThreeDigit()
        {
            var sArray = ValueNumpad.Split('.').ToList();
            if (sArray.Count > 1)
            {
                return sArray[1].Length < 3;
            }

            return true;
        }

        /// <summary>
        /// Two-decimal version of the check above, used for price-like types and by OnRemoveNumpad.
        /// Empty or whitespace text counts as room left.
        /// </summary>
        bool CheckLengthDecimalLessTwoDigit()
        {
            // Check CustomerAmount is different from 0.00
            if (string.IsNullOrWhiteSpace(ValueNumpad))
            {
                return true;
            }

            var sArray = ValueNumpad.Split('.').ToList();
            if (sArray.Count > 1)
            {
                return sArray[1].Length < 2;
            }

            return true;
        }

        /// <summary>
        /// Records a "NumpadView" Navigate event each time the dialog opens.
        /// </summary>
        static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("NumpadView", new System.Collections.Generic.Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            });
        }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Set by the first SafeRequestClose and never cleared in this class. Afterwards, save,
        /// cancel and the cash-count result do nothing for the life of this instance.
        /// </summary>
        private bool _isClosingDialog = false;

        /// <summary>
        /// Only InvalidOperationException is logged and swallowed; other exceptions propagate. The
        /// flag stays set even when the invoke throws.
        /// </summary>
        private void SafeRequestClose(IDialogResult dialogResult)
        {
            if (_isClosingDialog)
                return;

            _isClosingDialog = true;

            try
            {
                RequestClose?.Invoke(dialogResult);
            }
            catch (InvalidOperationException ex)
            {
                // Prism อาจโยน error เพราะ Dialog ปิดไปแล้ว ให้เรา ignore
                Log.Information($"SafeRequestClose ignored: {ex.Message}");
            }
        }

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        public string SaveButtonTitle
        {
            get { return _saveButtonTitle; }
            set { SetProperty(ref _saveButtonTitle, value); }
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");
            IsObfuscated = false;


            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<String>("Title");
            }

            if (parameters.ContainsKey("isKioskMode"))
            {
                isKioskMode = parameters.GetValue<bool>("isKioskMode");
            }

            // The initial value arrives as a string and lands in DisplayNumber. It only becomes
            // the working value at the end of this method.
            if (parameters.ContainsKey("ValueNumpad"))
                DisplayNumber = parameters.GetValue<String>("ValueNumpad");


            if (parameters.ContainsKey("NumpadType"))
            {
                NumpadType = parameters.GetValue<NumpadType>("NumpadType");
                if (NumpadType == NumpadType.CustomerAmount)
                {
                    SaveButtonTitle = StringExtenstions.Translate("SpecifyCustomerAmount");
                }
                else if (NumpadType == NumpadType.TableNo)
                {
                    SaveButtonTitle = StringExtenstions.Translate("SpecifyTableNo");
                }
                else if (NumpadType == NumpadType.IncreaseTime)
                {
                    SaveButtonTitle = StringExtenstions.Translate("IncreaseTimeLimit");
                }
                else if (NumpadType == NumpadType.DecreaseTime)
                {
                    SaveButtonTitle = StringExtenstions.Translate("DecreaseTimeLimit");
                }
                else if (NumpadType == NumpadType.SetTime)
                {
                    SaveButtonTitle = StringExtenstions.Translate("SetTimeLimit");
                }
                else if (NumpadType == NumpadType.PassCode)
                {
                    IsObfuscated = true;
                }
            }

            if (parameters.ContainsKey("IsObfuscated"))
            {
                IsObfuscated = parameters.GetValue<bool>("IsObfuscated");
            }

            if (parameters.ContainsKey("IsTextMode"))
            {
                IsTextMode = parameters.GetValue<bool>("IsTextMode");
            }

            if (parameters.ContainsKey("CustomSaveButtonTitle"))
            {
                SaveButtonTitle = parameters.GetValue<String>("CustomSaveButtonTitle");
            }

            if (parameters.ContainsKey("isEnableQTYDecimal"))
            {
                isEnableQTYDecimal = parameters.GetValue<bool>("isEnableQTYDecimal");
            }

            if (parameters.ContainsKey("isHidePriceLayout"))
            {
                isHidePriceLayout = parameters.GetValue<bool>("isHidePriceLayout");
            }

            if (parameters.ContainsKey("Mode"))
            {
                Mode = parameters.GetValue<string>("Mode");
            }

            if (parameters.ContainsKey("Balance"))
            {
                Balance = parameters.GetValue<string>("Balance");
            }

            if (parameters.ContainsKey("isShowCashCountingMachinButton"))
            {
                isShowCashCountingMachinButton = parameters.GetValue<bool>("isShowCashCountingMachinButton");
            }

            // Text mode discards any initial value and starts both fields empty. Otherwise the
            // shown number, default "0", becomes the working value, and a null passed value falls
            // back to "0".
            if (IsTextMode)
            {
                DisplayNumber = "";
                ValueNumpad = ""; 
            }
            else
            {
                ValueNumpad = DisplayNumber ?? "0"; // Sync ValueNumpad with initial DisplayNumber
            }

            // Cleared after seeding so that the first key pressed replaces the seeded value.
            hasUserClickedAnyThing = false;
            ResetDisplayNumber();

            SendTrackNavigateAnlytics();
        }


    }

}
