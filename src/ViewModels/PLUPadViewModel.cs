using solbeto.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Reflection;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Prism dialog of the PLU pad. It stays open while the sale screen takes its entries: Enter
    /// publishes the typed code or barcode (PLUPadAddOrderEvent) and empties the input, and the
    /// order keys publish clear-all, plus and minus for the last order line. Only Close ends the
    /// dialog; its result is not read by the openers.
    /// </summary>
    public class PLUPadViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _ea;

        private string _title = "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private string _inputText = "";
        public string InputText
        {
            get { return _inputText; }
            set { SetProperty(ref _inputText, value); }
        }

        public DelegateCommand<string> ClickKeyCommand { get; private set; }
        public DelegateCommand RemoveKeyCommand { get; private set; }
        public DelegateCommand ClearInputCommand { get; private set; }
        public DelegateCommand EnterCommand { get; private set; }
        public DelegateCommand ClearAllOrdersCommand { get; private set; }
        public DelegateCommand IncreaseQtyCommand { get; private set; }
        public DelegateCommand DecreaseQtyCommand { get; private set; }
        public DelegateCommand CloseDialogCommand { get; private set; }

        public PLUPadViewModel(IEventAggregator ea)
        {
            _ea = ea;
            ClickKeyCommand = new DelegateCommand<string>(OnClickKey);
            RemoveKeyCommand = new DelegateCommand(OnRemoveKey);
            ClearInputCommand = new DelegateCommand(OnClearInput);
            EnterCommand = new DelegateCommand(OnEnter);
            ClearAllOrdersCommand = new DelegateCommand(() => _ea.GetEvent<PLUPadClearAllOrdersEvent>().Publish());
            IncreaseQtyCommand = new DelegateCommand(() => _ea.GetEvent<PLUPadIncreaseQtyEvent>().Publish());
            DecreaseQtyCommand = new DelegateCommand(() => _ea.GetEvent<PLUPadDecreaseQtyEvent>().Publish());
            CloseDialogCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
        }

        private void OnClickKey(string keyContent)
        {
            if (string.IsNullOrEmpty(keyContent)) return;
            InputText = (InputText ?? "") + keyContent;
        }

        private void OnRemoveKey()
        {
            if (string.IsNullOrEmpty(InputText)) return;
            InputText = InputText.Remove(InputText.Length - 1);
        }

        private void OnClearInput()
        {
            InputText = "";
        }

        /// <summary>
        /// One publish per entry; a blank input sends nothing. The input is emptied for the next
        /// entry while the sale screen adds the product.
        /// </summary>
        private void OnEnter()
        {
            var code = InputText;
            if (string.IsNullOrWhiteSpace(code)) return;
            InputText = "";
            _ea.GetEvent<PLUPadAddOrderEvent>().Publish(code);
        }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");

            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<String>("Title");
            }

            InputText = "";
        }
    }
}
