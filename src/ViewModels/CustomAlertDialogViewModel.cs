/*
 * Backs an alert dialog shown through Material Design's DialogHost. It exposes bindable header,
 * body and button text, a kiosk flag, and a close command. The close command first runs an
 * optional caller-supplied callback, then closes the open DialogHost dialog with true as its
 * parameter.
 */
using MaterialDesignThemes.Wpf;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Windows;

namespace solbeto.ViewModels
{
    /// <summary>
    /// ViewModel for CustomAlertDialog - Custom alert dialog with header, content, and OK button
    /// </summary>
    public class CustomAlertDialogViewModel : BindableBase
    {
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

        private Action _closeDialogCallback;
        public Action CloseDialogCallback
        {
            get { return _closeDialogCallback; }
            set { SetProperty(ref _closeDialogCallback, value); }
        }

        private DelegateCommand _closeCommand;
        /// <summary>
        /// Created on first access and cached, so every binding gets the same command instance.
        /// </summary>
        public DelegateCommand CloseCommand =>
            _closeCommand ?? (_closeCommand = new DelegateCommand(ExecuteCloseCommand));

        private void ExecuteCloseCommand()
        {
            // A null callback is skipped. When set, it runs before the close command executes, so
            // it runs while the dialog is still open.
            if (CloseDialogCallback != null)
            {
                CloseDialogCallback();
            }

            // True is the command parameter, which DialogHost takes as the dialog's result; the
            // null target leaves routing to WPF's command system.
            DialogHost.CloseDialogCommand.Execute(true, null);
        }
    }
}
