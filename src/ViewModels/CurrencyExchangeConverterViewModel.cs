/*
 * Converts an order's net total into a chosen foreign currency and collects how much of that
 * currency the customer handed over. The net total arrives as the "NetTotal" dialog parameter, the
 * rates come from RealmManager, and selecting a rate derives the foreign total and clears the
 * entered payment. The payment is built from numpad keys, quick-amount buttons or the exact-amount
 * command, each rewriting ExchangePayment, whose setter reformats the text and refreshes isVerify.
 * OnSubmitExchangeRate compares the rounded amounts and either closes with OK and the payment
 * details or sets an error message.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using solbeto.Converter;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace solbeto.ViewModels
{
    public class CurrencyExchangeConverterViewModel : BindableBase, IDialogAware
    {
        private readonly RealmManager _realmManager;

        public string Title => "จำนวนเงินที่รับ";

        private List<ExchangeRateData> _exchangeRateList;
        public List<ExchangeRateData> ExchangeRateList
        {
            get { return _exchangeRateList; }
            set { SetProperty(ref _exchangeRateList, value); }

        }

        private ExchangeRateData _selectedExchangeRate;
        public ExchangeRateData SelectedExchangeRate
        {
            get { return _selectedExchangeRate; }
            // A non-null rate recomputes the foreign total as NetTotal times the rate, empties the
            // payment and saves the abbreviation to user settings so the next opening preselects
            // it. Example: NetTotal 100 with rate 0.03 gives 3. NetTotal must already be set,
            // since it is read here.
            set
            {
                SetProperty(ref _selectedExchangeRate, value);
                if (value != null)
                {
                    ExchangeGrandTotal = NetTotal.Multiply(value.rate).ToDouble();
                    // Goes through ExchangeGrandTotalText's setter, which formats the text and
                    // parses the raw string back into ExchangeGrandTotal.
                    ExchangeGrandTotalText = ExchangeGrandTotal.ToString();
                    ExchangePayment = "";
                    tempNumber = 0;
                    Properties.Settings.Default.ExchangeRateAbb =  value.abbreviation;
                    Properties.Settings.Default.Save();
                }
            }
        }



        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private double _netTotal;
        public double NetTotal
        {
            get { return _netTotal; }
            set { SetProperty(ref _netTotal, value); }
        }


        private double _exchangeGrandTotal;
        public double ExchangeGrandTotal
        {
            get { return _exchangeGrandTotal; }
            set { SetProperty(ref _exchangeGrandTotal, value); }
        }

        private string _exchangeGrandTotalText;
        public string ExchangeGrandTotalText
        {
            get { return _exchangeGrandTotalText; }
            // The stored text is the converter's formatted output, but ExchangeGrandTotal is
            // parsed from the raw value: unparseable input such as an empty string sets it to 0,
            // while null leaves it unchanged.
            set
            {
                string abbreviation = SelectedExchangeRate != null ? SelectedExchangeRate.abbreviation :"";
                var paymentCash = new NumpadToCurrencyForExchangeRateConverter().Convert(value, abbreviation);
                SetProperty(ref _exchangeGrandTotalText, paymentCash);

                if (value != null)
                {
                    if (double.TryParse(value, out var number))
                    {
                        ExchangeGrandTotal = number;
                    }
                    else
                    {
                        ExchangeGrandTotal = 0;
                    }
                }

            }
        }

        private string _exchangePayment;
        public string ExchangePayment
        {
            get { return _exchangePayment; }
            // The stored value is the converter's output for the raw value and the rate
            // abbreviation, so later numpad keys append to that formatted text. Null is turned
            // into an empty string by setting the property again, which also resets the
            // quick-amount sum.
            set
            {
                string abbreviation = SelectedExchangeRate != null ? SelectedExchangeRate.abbreviation : "";
                var paymentCash = new NumpadToCurrencyForExchangeRateConverter().Convert(value, abbreviation);  

                SetProperty(ref _exchangePayment, paymentCash);

                if (value == null)
                {
                    ExchangePayment = "";

                    tempNumber = 0;
                }

                // Every change re-evaluates isVerify and clears any payment error left by an
                // earlier submit.
                CheckVerify();
                ErrorMessageExchangePayment = "";

            }
        }

        private bool _isVerify;
        /// <summary>
        /// True when ExchangePayment is non-blank and parses as a double; recomputed by
        /// CheckVerify.
        /// </summary>
        public bool isVerify
        {
            get { return _isVerify; }
            set { SetProperty(ref _isVerify, value); }
        }

        private bool _isEdit;
        public bool isEdit
        {
            get { return _isEdit; }
            set { SetProperty(ref _isEdit, value); }
        }

        private string _errorMessageExchangePayment;
        public string ErrorMessageExchangePayment
        {
            get { return _errorMessageExchangePayment; }
            set { SetProperty(ref _errorMessageExchangePayment, value); }
        }

        private string _errorMessageExchangeGrandTotal;
        public string ErrorMessageExchangeGrandTotal
        {
            get { return _errorMessageExchangeGrandTotal; }
            set { SetProperty(ref _errorMessageExchangeGrandTotal, value); }
        }

        //Event   

        #region COMMAND SubmitExchangeRateCommand

        private DelegateCommand _submitExchangeRateCommand;
        public DelegateCommand SubmitExchangeRateCommand =>
            _submitExchangeRateCommand ?? (_submitExchangeRateCommand = new DelegateCommand(OnSubmitExchangeRate));

        #endregion

        #region COMMAND ToggleEditTotalPaidCommand
        private DelegateCommand _toggleEditTotalPaidCommand;
        public DelegateCommand ToggleEditTotalPaidCommand =>
            _toggleEditTotalPaidCommand ?? (_toggleEditTotalPaidCommand = new DelegateCommand(OnToggleEditTotalPaid));

        #endregion

        #region COMMAND ClearNewTotalPaidCommand
        private DelegateCommand _clearNewTotalPaidCommand;
        public DelegateCommand ClearNewTotalPaidCommand =>
            _clearNewTotalPaidCommand ?? (_clearNewTotalPaidCommand = new DelegateCommand(OnClearNewTotalPaid));

        #endregion

        #region COMMAND ClickNumpadCommand
        private DelegateCommand<string> _clickNumpadCommand;
        public DelegateCommand<string> ClickNumpadCommand =>
            _clickNumpadCommand ?? (_clickNumpadCommand = new DelegateCommand<string>(OnClickNumpad));


        #endregion

        #region COMMAND ClickPriceCommand
        private DelegateCommand<string> _clickPriceCommand;
        public DelegateCommand<string> ClickPriceCommand =>
            _clickPriceCommand ?? (_clickPriceCommand = new DelegateCommand<string>(OnClickPrice));
        #endregion


        #region COMMAND RemoveNumpadCommand
        private DelegateCommand _removeNumpadCommand;
        public DelegateCommand RemoveNumpadCommand =>
            _removeNumpadCommand ?? (_removeNumpadCommand = new DelegateCommand(OnRemoveNumpad));


        #endregion


        #region COMMAND ShowExchangeRateComboBoxComand
        private DelegateCommand _showExchangeRateComboBoxComand;
        public DelegateCommand ShowExchangeRateComboBoxComand =>
            _showExchangeRateComboBoxComand ?? (_showExchangeRateComboBoxComand = new DelegateCommand(OnShowExchangeRateComboBox));


        #endregion

        #region COMMAND ExtactCommand
        private DelegateCommand _extactCommand;
        public DelegateCommand ExtactCommand =>
            _extactCommand ?? (_extactCommand = new DelegateCommand(OnExecuteExtact));

        /// <summary>
        /// Copies the foreign total's formatted text into the payment, so the exact amount due is
        /// entered.
        /// </summary>
        void OnExecuteExtact()
        {
            ExchangePayment = ExchangeGrandTotalText;
        }

        #endregion

        //For ShowExchangeRateComboBoxComand
        private bool _isShowExchangeRateComboBox;
        
        public bool isShowExchangeRateComboBox
        {
            get { return _isShowExchangeRateComboBox; }
            set { SetProperty(ref _isShowExchangeRateComboBox, value); }
        }

        /// <summary>
        /// Toggling is ignored unless there are at least two rates to choose between.
        /// </summary>
        void OnShowExchangeRateComboBox()
        {
            if (ExchangeRateList?.Count > 1)
            {
                isShowExchangeRateComboBox = !isShowExchangeRateComboBox;
            }

        }

        /// <summary>
        /// Running sum for OnClickPrice's quick-amount buttons; typing, deleting and changing the
        /// rate reset it to 0, so the sum restarts with the next button press.
        /// </summary>
        double tempNumber = 0;
        public CurrencyExchangeConverterViewModel()
        {
            _realmManager = new RealmManager();
        }



        /// <summary>
        /// ExchangePayment must not be null here; OnDialogOpened and its setter keep it at least
        /// empty.
        /// </summary>
        void OnClickNumpad(string keyContent)
        {

            if (string.IsNullOrWhiteSpace(keyContent))
                return;

            tempNumber = 0;

            // The limit is checked before appending, so the text can end up longer than 20
            // characters once a key is added to a 20-character value.
            if (ExchangePayment.Length <= 20)
            {

                if (!keyContent.Equals("."))
                {
                    // A lone "0" or "0.00" is replaced by the key rather than extended, e.g. "0"
                    // then 5 gives "5", not "05".
                    if (ExchangePayment.Equals("0") || ExchangePayment.Equals("0.00"))
                    {
                        ExchangePayment = keyContent;
                    }
                    else
                    {
                        ExchangePayment += keyContent;

                    }
                }
                else
                {
                    // A second decimal point is ignored.
                    if (!ExchangePayment.Contains("."))
                    {
                        ExchangePayment += ".";
                    }
                }
            }


            CheckVerify();
        }
        /// <summary>
        /// "Full" sets the sum to the foreign total; any other key must parse as an int and is
        /// added, e.g. 100 then 50 gives 150. The result replaces whatever was typed.
        /// </summary>
        void OnClickPrice(string keyContent)
        {
            if (keyContent.Equals("Full"))
            {
                tempNumber = ExchangeGrandTotal;
            }
            else
            {
                tempNumber += int.Parse(keyContent);
            }

            ExchangePayment = tempNumber.ToString();
            CheckVerify();
        }

        /// <summary>
        /// With fewer than two decimal digits, the last character is removed and the rest
        /// re-parsed, so "12.5" becomes "12." and then "12", and "5" becomes "0". With two or more,
        /// only the last character is dropped, so "12.50" becomes "12.5".
        /// </summary>
        void OnRemoveNumpad()
        {
            tempNumber = 0;

            if (CheckLengthDecimalLessTwoDigit())
            {
                string paymentCash = string.IsNullOrWhiteSpace(ExchangePayment) ? "" : ExchangePayment.Remove(ExchangePayment.Length - 1);
                ExchangePayment = paymentCash.Length == 0 ? "0" : double.Parse(paymentCash).ToString();
            }
            else
            {
                ExchangePayment = ExchangePayment.Remove(ExchangePayment.Length - 1);
            }

            CheckVerify();
        }

        private void CheckVerify()
        {
            isVerify = !string.IsNullOrWhiteSpace(ExchangePayment) && double.TryParse(ExchangePayment, out var number);
        }

        /// <summary>
        /// Check Length Decimal Less Two Digit
        /// </summary>
        /// <returns></returns>
        private bool CheckLengthDecimalLessTwoDigit()
        {
            if (string.IsNullOrWhiteSpace(ExchangePayment))
            {
                return true;
            }

            // Only the part after the first dot is checked; blank text and text without a dot both
            // count as true.
            List<string> data = ExchangePayment.Split('.').ToList();
            return (data?.Count > 1) ? data[1].Length < 2 : true;
        }

        /// <summary>
        /// Reset ExchangeGrandTotalText
        /// </summary>
        void OnClearNewTotalPaid()
        {
            // Clearing the text also sets ExchangeGrandTotal to 0, because the empty string does
            // not parse.
            ExchangeGrandTotalText = "";
        }
        /// <summary>
        /// Toggle isEdit
        /// </summary>
        void OnToggleEditTotalPaid()
        {
            isEdit = !isEdit;
        }

        /// <summary>
        /// Event SubmitExchangeRate
        /// </summary>
        public void OnSubmitExchangeRate()
        {
            // Closes with Cancel only when the list exists and is empty; a null list falls through
            // to the checks below.
            if (ExchangeRateList?.Count == 0)
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                return;
            }

            if (!string.IsNullOrWhiteSpace(ExchangePayment) && double.TryParse(ExchangePayment, out var number))
            {
                double exchangeRatePaid = number;
                // The expected foreign total is recomputed from NetTotal and the rate, independent
                // of any edited ExchangeGrandTotal. Every comparison below rounds to two decimals,
                // with halves away from zero.
                double grandTotal = NetTotal.Multiply(SelectedExchangeRate.rate).ToDouble();


                
                // An edited total below the computed one is rejected and the dialog stays open.
                if (Math.Round(ExchangeGrandTotal, 2, MidpointRounding.AwayFromZero) < Math.Round(grandTotal, 2, MidpointRounding.AwayFromZero))
                {
                    ErrorMessageExchangeGrandTotal = "*ยอดรวมไม่ถูกต้อง";
                    return;
                }

                // Payment covers an edited total that differs from the computed one; NewTotalPaid
                // converts that edited total back by dividing by the rate. Example: NetTotal 100,
                // rate 0.03, edited total 3.5 and payment 4 give a NewTotalPaid of about 116.67.
                if (Math.Round(exchangeRatePaid, 2, MidpointRounding.AwayFromZero) >= Math.Round(ExchangeGrandTotal, 2, MidpointRounding.AwayFromZero)
                    && Math.Round(ExchangeGrandTotal, 2, MidpointRounding.AwayFromZero) != Math.Round(grandTotal, 2, MidpointRounding.AwayFromZero))
                {
                    //ตรวจสอบ ถ้ารับเงินตราต่างประเทศมากกว่า ยอดรวม                   
                    double newTotalpaid = ExchangeGrandTotal.Divide(SelectedExchangeRate.rate).ToDouble();

                    DialogParameters param = new DialogParameters();
                    param.Add("ExchangeRatePaid", exchangeRatePaid);
                    // isFull compares the unrounded values exactly, so it can be false even when
                    // the rounded amounts match.
                    param.Add("isFull", exchangeRatePaid == ExchangeGrandTotal);
                    param.Add("NewTotalPaid", newTotalpaid);
                    param.Add("SelectedExchangeRate", SelectedExchangeRate);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
                }
                else if (Math.Round(exchangeRatePaid, 2, MidpointRounding.AwayFromZero) >= Math.Round(ExchangeGrandTotal, 2, MidpointRounding.AwayFromZero))
                {
                    //ตรวจสอบ ถ้ารับเงินมากกว่าหรือเท่ากับ ยอดรวม

                    DialogParameters param = new DialogParameters();
                    // Payment covers the unedited total, so no NewTotalPaid is sent.
                    param.Add("ExchangeRatePaid", exchangeRatePaid);
                    param.Add("isFull", exchangeRatePaid == ExchangeGrandTotal);
                    param.Add("SelectedExchangeRate", SelectedExchangeRate);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
                }
                else
                {
                    // Payment is below the total: the total error is cleared, a payment error is
                    // set and the dialog stays open.
                    ErrorMessageExchangeGrandTotal = "";
                    ErrorMessageExchangePayment = "*ยอดเงินไม่ถูกต้อง";
                }

            }
            else
            {
                // A blank or unparseable payment keeps the dialog open and puts a prompt in the
                // payment error.
                ErrorMessageExchangeGrandTotal = "";
                ErrorMessageExchangePayment = "*ระบุจำนวนเงิน";
            }
        }
        #region IDialogAware
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        public void OnDialogOpened(IDialogParameters parameters)
        {

            Log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            //Get SolveNorettings
            SolveNorettings = Utility.Instance.SolveNorettings;

            // Without a "NetTotal" parameter, NetTotal keeps its current value, 0 on a fresh
            // instance, so every total derived from it is 0.
            if (parameters.ContainsKey("NetTotal"))
            {
                NetTotal = parameters.GetValue<double>("NetTotal");
            }

            ExchangeRateList = _realmManager.GetExchangeRateAll();
            // The saved abbreviation is matched first, then the first rate, then null for an empty
            // list; with null, no total is computed and the rate setter does not reset the
            // payment.
            int index = ExchangeRateList.FindIndex(item => item.abbreviation.Equals(Properties.Settings.Default.ExchangeRateAbb));
            if (index > -1)
            {
                SelectedExchangeRate = ExchangeRateList[index];
            }
            else
            {
                SelectedExchangeRate = ExchangeRateList?.Count > 0 ? ExchangeRateList[0] : null;
            }

            // Makes ExchangePayment non-null before any numpad key reads its length, and refreshes
            // isVerify through the setter.
            ExchangePayment = "";

        }
        #endregion

    }
}
