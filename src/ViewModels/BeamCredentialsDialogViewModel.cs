/*
 * Collects a merchant ID and an API key in a Prism dialog and hands them back to the caller. When
 * the dialog opens, the caller may pass in the title, message, button texts and starting
 * credential values. OK is enabled only while both credentials hold non-blank text, and it closes
 * the dialog with an OK result carrying the trimmed values under the same keys. Cancel closes it
 * with no values, and both paths close only by raising RequestClose.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace solbeto.ViewModels
{
    public class BeamCredentialsDialogViewModel : BindableBase, IDialogAware
    {
        private string _title;
        private string _message;
        private string _merchantId;
        private string _apiKey;
        private string _okButtonText;
        private string _cancelButtonText;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public string MerchantId
        {
            get => _merchantId;
            set => SetProperty(ref _merchantId, value);
        }

        public string ApiKey
        {
            get => _apiKey;
            set => SetProperty(ref _apiKey, value);
        }

        public string OKButtonText
        {
            get => _okButtonText;
            set => SetProperty(ref _okButtonText, value);
        }

        public string CancelButtonText
        {
            get => _cancelButtonText;
            set => SetProperty(ref _cancelButtonText, value);
        }

        public event Action<IDialogResult> RequestClose;

        private DelegateCommand _okCommand;
        /// <summary>
        /// Created on first access; the two ObservesProperty calls re-run CanExecuteOKCommand
        /// whenever MerchantId or ApiKey raise a change, so the OK button enables and disables as
        /// the user types.
        /// </summary>
        public DelegateCommand OKCommand =>
            _okCommand ?? (_okCommand = new DelegateCommand(ExecuteOKCommand, CanExecuteOKCommand)
                .ObservesProperty(() => MerchantId)
                .ObservesProperty(() => ApiKey));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand(ExecuteCancelCommand));

        /// <summary>
        /// Defaults that OnDialogOpened may replace with caller-supplied text.
        /// </summary>
        public BeamCredentialsDialogViewModel()
        {
            Title = "Beam Bolt+ credentials";
            OKButtonText = "Use these";
            CancelButtonText = "Cancel";
        }

        /// <summary>
        /// Every key is optional: a missing key, or null parameters, keeps the current value, so
        /// the constructor defaults and empty credentials remain.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters == null)
                return;

            if (parameters.ContainsKey("Title"))
                Title = parameters.GetValue<string>("Title");

            if (parameters.ContainsKey("Message"))
                Message = parameters.GetValue<string>("Message");

            if (parameters.ContainsKey("MerchantId"))
                MerchantId = parameters.GetValue<string>("MerchantId");

            if (parameters.ContainsKey("ApiKey"))
                ApiKey = parameters.GetValue<string>("ApiKey");

            if (parameters.ContainsKey("OKButtonText"))
                OKButtonText = parameters.GetValue<string>("OKButtonText");

            if (parameters.ContainsKey("CancelButtonText"))
                CancelButtonText = parameters.GetValue<string>("CancelButtonText");
        }

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Whitespace-only input counts as empty, e.g. MerchantId "  " keeps OK disabled even when
        /// ApiKey is filled.
        /// </summary>
        private bool CanExecuteOKCommand() =>
            !string.IsNullOrWhiteSpace(MerchantId) &&
            !string.IsNullOrWhiteSpace(ApiKey);

        private void ExecuteOKCommand()
        {
            var dialogResult = new DialogResult(ButtonResult.OK);
            // Values are trimmed before being returned, e.g. " abc " becomes "abc", and the null
            // fallback guarantees a string is added.
            dialogResult.Parameters.Add("MerchantId", (MerchantId ?? "").Trim());
            dialogResult.Parameters.Add("ApiKey", (ApiKey ?? "").Trim());
            RequestClose?.Invoke(dialogResult);
        }

        /// <summary>
        /// A Cancel result carries no parameters, so callers get credentials only from an OK
        /// result.
        /// </summary>
        private void ExecuteCancelCommand() =>
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
    }
}
