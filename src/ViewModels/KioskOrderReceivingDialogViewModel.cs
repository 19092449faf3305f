/*
 * Backs a Prism dialog in which a kiosk user picks how to receive an order, closing through
 * RequestClose with OK and a "KioskOrderReceivingMethod" parameter set to "PickUpAtCounter" or
 * "TableService", or with Cancel to go back. It subscribes to KioskMessageSentEvent when
 * constructed and closes with Cancel when the "GO_HOME_PAGE" message arrives. The commands are
 * created lazily on first access and then reused.
 */
using System;
using solbeto.Model;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using solbeto.Helper;
using solbeto.Services;
using Prism.Services.Dialogs;
using StringIO = System.IO;
using System.Windows;
using Prism.Commands;
using solbeto.Events;

namespace solbeto.ViewModels
{
    public class KioskOrderReceivingDialogViewModel : BindableBase, IDialogAware
    {
        const string KIOSK_ORDER_RECEIVING_DIALOG_HOST = "KIOSK_ORDER_RECEIVING_DIALOG_HOST";
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;

        private string _title = "ตัวอย่าง";
        public string Title { get => _title; set => SetProperty(ref _title, value); }

        /// <summary>
        /// Raised with null-conditional invoke, so close requests do nothing while no host has
        /// subscribed.
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        #region Commands
        private DelegateCommand _selectTableServiceCommand;
        public DelegateCommand SelectTableServiceCommand =>
            _selectTableServiceCommand ?? (_selectTableServiceCommand = new DelegateCommand(OnSelectTableService));

        private DelegateCommand _selectPickUpAtCounterCommand;
        public DelegateCommand SelectPickUpAtCounterCommand =>
            _selectPickUpAtCounterCommand ?? (_selectPickUpAtCounterCommand = new DelegateCommand(OnSelectPickUpAtCounter));

        private DelegateCommand _backToOrderCommand;
        public DelegateCommand BackToOrderCommand =>
            _backToOrderCommand ?? (_backToOrderCommand = new DelegateCommand(OnBackToOrder));

        #endregion
        public KioskOrderReceivingDialogViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
            // Subscribed in the constructor, so the handler is active from creation.
            _ea.GetEvent<KioskMessageSentEvent>().Subscribe(OnHandleKioskMessage);
        }

        public void OnHandleKioskMessage(string message)
        {
            // Exact, case-sensitive match; every other message is ignored.
            if (message == "GO_HOME_PAGE")
            {
                // Closes with Cancel, as no receiving method was chosen before the go-home message.
                OnCloseDialog();
            }
        }
        void OnCloseDialog()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        void OnSelectPickUpAtCounter()
        {
            var parameters = new DialogParameters();
            // The opener reads the choice from the result parameters under this key.
            parameters.Add("KioskOrderReceivingMethod", "PickUpAtCounter");

            DialogResult result = new DialogResult(ButtonResult.OK, parameters);
            RequestClose?.Invoke(result);
            
        }

        void OnSelectTableService()
        {
            var parameters = new DialogParameters();
            parameters.Add("KioskOrderReceivingMethod", "TableService");

            DialogResult result = new DialogResult(ButtonResult.OK, parameters);
            RequestClose?.Invoke(result);
        }

        void OnBackToOrder()
        {
            // Produces the same Cancel result as the go-home message, so the opener cannot tell
            // the two apart.
            DialogResult result = new DialogResult(ButtonResult.Cancel);
            RequestClose?.Invoke(result);
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
        }

        public bool CanCloseDialog()
        {
            return true;
        }
        public void OnDialogClosed()
        {
        }
    }
}
