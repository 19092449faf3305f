/*
 * Backs a help dialog with no input and no state. Opening and closing do nothing, and CloseCommand
 * ends the dialog with an OK result that has no parameters.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Read-only help dialog explaining each Connection Mode listbox item.
    /// </summary>
    public class ConnectionModeHelpDialogViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Always an empty string; the title has no setter.
        /// </summary>
        public string Title => string.Empty;

        private DelegateCommand _closeCommand;
        public DelegateCommand CloseCommand => _closeCommand ?? (_closeCommand = new DelegateCommand(OnClose));

        public event Action<IDialogResult> RequestClose;

        public ConnectionModeHelpDialogViewModel()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
        }

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        private void OnClose()
        {
            // If nothing is subscribed to RequestClose, this does nothing.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }
    }
}
