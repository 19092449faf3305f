/*
 * Dialog view model that collects an IP address as text and closes the Prism dialog with either OK
 * or Cancel. Save and Cancel are bound commands that raise RequestClose. On OK, the typed value
 * travels back to the caller inside the dialog parameters.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
    public class EnterIPAdressViewModel : BindableBase, IDialogAware
    {
        private string _title = "";
        public string Title {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private string _ipAddress;
        public string IPAddress
        {
            get { return _ipAddress; }
            set { SetProperty(ref _ipAddress, value); }
        }

        private DelegateCommand _saveCommand;
        /// <summary>
        /// Created on first access and then reused, so the view always binds to the same command
        /// instance.
        /// </summary>
        public DelegateCommand SaveCommand
            => _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand
            => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        public EnterIPAdressViewModel()
        {
        }

        private void OnSave()
        {
            // Only emptiness is checked here, and no address format is checked. Blank or
            // whitespace-only input leaves the dialog open without closing it.
            if (string.IsNullOrWhiteSpace(IPAddress))
            {
                return;
            }

            // The caller must read the result back under the key "IPAddress".
            var parameters = new DialogParameters { { "IPAddress", IPAddress } };
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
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
            // Only logs the method and type names; incoming parameters are ignored.
            Serilog.Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
        }
    }
}
