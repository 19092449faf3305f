/*
 * Backs a Prism dialog-service alert with a single OK button. OnDialogOpened reads optional
 * parameters for header, content, button text, the kiosk flag and a close callback. The OK command
 * raises RequestClose with ButtonResult.OK, after which Prism calls OnDialogClosed, which runs the
 * callback. OnDialogClosed also runs when the window is closed another way, so the callback fires
 * however the dialog ends, guarded to run at most once.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Extensions;
using System;

namespace solbeto.ViewModels
{
    /// <summary>
    /// ViewModel for PrismAlertDialog - Alert dialog with OK button only
    /// </summary>
    public class PrismAlertDialogViewModel : BindableBase, IDialogAware
    {
        private string _title = "";

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private string _headerText;
        public string HeaderText
        {
            get { return _headerText; }
            set { SetProperty(ref _headerText, value); }
        }

        private string _contentText;
        public string ContentText
        {
            get { return _contentText; }
            set { SetProperty(ref _contentText, value); }
        }

        private string _okTextButton;
        public string OKTextButton
        {
            get { return _okTextButton; }
            set { SetProperty(ref _okTextButton, value); }
        }

        private bool _isKioskMode;
        public bool isKioskMode
        {
            get { return _isKioskMode; }
            set { SetProperty(ref _isKioskMode, value); }
        }

        private DelegateCommand _closeCommand;
        public DelegateCommand CloseCommand =>
            _closeCommand ?? (_closeCommand = new DelegateCommand(ExecuteCloseCommand));

        public event Action<IDialogResult> RequestClose;

        // Callback invoked exactly once, whether the user clicks OK or closes
        // the window another way (Alt+F4, etc.).
        private Action _onCloseCallback;
        /// <summary>
        /// Set before the callback runs, so a re-entrant close triggered from inside the callback
        /// returns early.
        /// </summary>
        private bool _closeCallbackInvoked;

        private void InvokeCloseCallbackOnce()
        {
            if (_closeCallbackInvoked)
                return;

            _closeCallbackInvoked = true;
            // The delegate is copied to a local and the field cleared, releasing the callback and
            // whatever it captures after this call.
            var callback = _onCloseCallback;
            _onCloseCallback = null;

            if (callback == null)
                return;

            // Callback exceptions are swallowed so they cannot escape OnDialogClosed.
            try
            {
                callback();
            }
            catch (Exception)
            {
            }
        }

        private void ExecuteCloseCommand()
        {
            // With no subscriber nothing happens; with Prism subscribed, the window closes and
            // OnDialogClosed follows.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        public bool CanCloseDialog()
        {
            // Always allows closing, including through the window's own close button.
            return true;
        }

        public void OnDialogClosed()
        {
            InvokeCloseCallbackOnce();
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Each key is optional; a missing key leaves the property's existing value.
            if (parameters.ContainsKey("header"))
            {
                HeaderText = parameters.GetValue<string>("header");
            }

            if (parameters.ContainsKey("content"))
            {
                ContentText = parameters.GetValue<string>("content");
            }

            if (parameters.ContainsKey("button"))
            {
                var button = parameters.GetValue<string>("button");
                // A present but blank button text falls back to the translated default just like a
                // missing key; e.g. "  " yields the DialogOkBtn translation.
                OKTextButton = string.IsNullOrWhiteSpace(button)
                    ? "DialogOkBtn".Translate()
                    : button;
            }
            else
            {
                OKTextButton = "DialogOkBtn".Translate();
            }

            if (parameters.ContainsKey("isKioskMode"))
            {
                isKioskMode = parameters.GetValue<bool>("isKioskMode");
            }

            if (parameters.ContainsKey("onCloseCallback"))
            {
                // Only stored here; it is run by InvokeCloseCallbackOnce when the dialog closes.
                _onCloseCallback = parameters.GetValue<Action>("onCloseCallback");
            }
        }
    }
}
