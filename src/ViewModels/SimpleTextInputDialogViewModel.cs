/*
 * Backs a general prompt that asks for one text value. OnDialogOpened changes the title, starting
 * text, placeholder and button labels only for the keys the caller supplied. OK returns the typed
 * text under "InputText"; Cancel returns no parameters.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;

namespace solbeto.ViewModels
{
    public class SimpleTextInputDialogViewModel : BindableBase, IDialogAware
    {
        private string _title;
        private string _inputText;
        private string _placeholder;
        private string _okButtonText;
        private string _cancelButtonText;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string InputText
        {
            get => _inputText;
            set => SetProperty(ref _inputText, value);
        }

        public string Placeholder
        {
            get => _placeholder;
            set => SetProperty(ref _placeholder, value);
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
        public DelegateCommand OKCommand => _okCommand ?? (_okCommand = new DelegateCommand(ExecuteOKCommand));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(ExecuteCancelCommand));

        /// <summary>
        /// The button labels get defaults so that a caller who passes no labels still gets
        /// captioned buttons. Title, InputText and Placeholder stay null unless they are passed in.
        /// </summary>
        public SimpleTextInputDialogViewModel()
        {
            // Set default values immediately
            OKButtonText = "OK";
            CancelButtonText = "Cancel";
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Only update if parameters are provided, otherwise keep defaults
            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }

            if (parameters.ContainsKey("InputText"))
            {
                InputText = parameters.GetValue<string>("InputText");
            }

            if (parameters.ContainsKey("Placeholder"))
            {
                Placeholder = parameters.GetValue<string>("Placeholder");
            }

            if (parameters.ContainsKey("OKButtonText"))
            {
                // A key that is present but holds null still replaces the value, and this also
                // clears a default button label.
                OKButtonText = parameters.GetValue<string>("OKButtonText");
            }

            if (parameters.ContainsKey("CancelButtonText"))
            {
                CancelButtonText = parameters.GetValue<string>("CancelButtonText");
            }
        }

        public bool CanCloseDialog() => true;
        public void OnDialogClosed() { }

        private void ExecuteOKCommand()
        {
            var result = new DialogResult(ButtonResult.OK);
            // A null text is returned as an empty string so receivers need no null check. The text
            // is not trimmed, so whitespace is returned as typed.
            result.Parameters.Add("InputText", InputText ?? string.Empty);
            RequestClose?.Invoke(result);
        }

        private void ExecuteCancelCommand()
        {
            var result = new DialogResult(ButtonResult.Cancel);
            // A Cancel result has no "InputText" entry, so a receiver has to check the button
            // result before reading it.
            RequestClose?.Invoke(result);
        }
    }
}
