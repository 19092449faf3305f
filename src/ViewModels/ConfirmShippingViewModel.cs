/*
 * Backs a confirmation dialog that shows one transaction and closes with OK or Cancel.
 * OnDialogOpened copies the optional Title and Transaction parameters into bindable properties,
 * logs the call and sends a navigate analytics event. The two commands then only raise
 * RequestClose with the matching button result, and CanCloseDialog never blocks closing.
 */
using Microsoft.AppCenter.Analytics;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Model;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace solbeto.ViewModels
{
    public class ConfirmShippingViewModel : BindableBase, IDialogAware
    {
        private string _title = "";
        private TransactionHistory _transaction;
        private DelegateCommand _confirmCommand;
        private DelegateCommand _cancelCommand;

        public string Title { 
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        
        public TransactionHistory Transaction
        {
            get { return _transaction; }
            set { SetProperty(ref _transaction, value); }
        }

        /// <summary>
        /// Built on first read and cached, so the view always binds to the same command instance;
        /// it has no can-execute check.
        /// </summary>
        public DelegateCommand ConfirmCommand =>
            _confirmCommand ?? (_confirmCommand = new DelegateCommand(OnConfirm));

        public DelegateCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        public ConfirmShippingViewModel()
        {
        }

        private void OnConfirm()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("ConfirmShippingView", new Dictionary<string, string> {
                {"EventAction", "Navigate"},
            });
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
            Serilog.Log.Information(MethodBase.GetCurrentMethod().Name+" "+this.GetType().Name+"\n");
            // A missing key leaves the current value, so Title stays "" and Transaction stays null
            // when the caller omits them.
            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }

            if (parameters.ContainsKey("Transaction"))
            {
                Transaction = parameters.GetValue<TransactionHistory>("Transaction");
            }

            SendTrackNavigateAnlytics();
        }
    }
}
