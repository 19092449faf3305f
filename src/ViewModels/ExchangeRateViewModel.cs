/*
 * Dialog view model that shows, for each stored exchange rate other than THB, the change owed to
 * the customer in that currency. When the dialog opens, it copies the shared SolveNorettings and
 * reads a TransactionData passed under the "Transaction" key. It then fills ExchangeRateList by
 * annotating each rate record with its converted change. If that key is absent, Transaction and
 * ExchangeRateList keep their previous values, which are null on first open. Closing always
 * reports Cancel and returns no data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using solbeto.Converter;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;

namespace solbeto.ViewModels
{

    public class ExchangeRateViewModel : BindableBase, IDialogAware
    {

        private readonly RealmManager _realmManager;
        public string Title => "อัตราแลกเปลี่ยน";

        SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private TransactionData _transaction;
        public TransactionData Transaction
        {
            get { return _transaction; }
            set { SetProperty(ref _transaction, value); }
        }

        private double _changeDefault;
        public double ChangeDefault
        {
            get { return _changeDefault; }
            set { SetProperty(ref _changeDefault, value); }
        }


        private List<ExchangeRateData> _exchangeRateList;
        public List<ExchangeRateData> ExchangeRateList
        {
            get { return _exchangeRateList; }
            set { SetProperty(ref _exchangeRateList, value); }
        }

        private DelegateCommand _closeCommand;
        public DelegateCommand CloseCommand
            => _closeCommand ?? (_closeCommand = new DelegateCommand(OnClose));

        void OnClose()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        public ExchangeRateViewModel()
        {
            // Each instance gets its own RealmManager, which the dialog uses to load the exchange
            // rates.
            _realmManager = new RealmManager();
        }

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
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            // Taken from the Utility singleton on every open, so a dialog opened later picks up
            // the current settings.
            SolveNorettings = Utility.Instance.SolveNorettings;
            if (parameters.ContainsKey("Transaction"))
            {
                Transaction = parameters.GetValue<TransactionData>("Transaction");
                // Keeps the transaction's own change figure so it can be shown beside the
                // per-currency values.
                ChangeDefault = Transaction.change;
                var objsList = _realmManager.GetExchangeRateAll();
                // The records returned by GetExchangeRateAll are changed in place, with
                // exchange_rate_change set on each one, and the same objects end up in the list.
                // The THB filter uses case-sensitive ordinal comparison, so a record whose
                // abbreviation is "thb" is still included.
                ExchangeRateList = objsList.Where(item => !item.abbreviation.Equals("THB")).Select(item =>
                {
                    var due = Transaction.grand_total.Addition(Transaction.rounding_amount).Multiply(item.rate);
                    var paid = Transaction.paid.Multiply(item.rate);
                    // The due amount is grand_total combined with rounding_amount, and both due
                    // and paid are scaled by the rate through the extensions. Paid minus due is
                    // then rounded to two places with midpoints away from zero, so 0.125 becomes
                    // 0.13.
                    var result = Math.Round(paid.Subtract(due), 2, MidpointRounding.AwayFromZero);
                    // The converter's string output goes back through double.Parse under the
                    // current culture, so it must be a plain numeric string or parsing throws.
                    var val = new NumpadToCurrencyForExchangeRateConverter().Convert(result.ToString(), item.abbreviation);
                    item.exchange_rate_change = double.Parse(val);
                    return item;
                }).ToList();
            }
        }
    }
}
