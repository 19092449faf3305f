/*
 * Backs a small Prism dialog whose three commands each close it through RequestClose. Both open
 * commands close with ButtonResult.OK and a "Type" parameter set to "SettingEcommerce" or
 * "WebEcommerce", which the caller reads to decide what to open. Close returns ButtonResult.No
 * with no parameters.
 */
using System;
using System.Reflection;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
    public class PopupCheckEcommerceViewModel : BindableBase, IDialogAware
    {
        #region Commands
        private DelegateCommand _openSettingEcommerceInWebviewCommand;
        public DelegateCommand OpenSettingEcommerceInWebviewCommand => _openSettingEcommerceInWebviewCommand ?? (_openSettingEcommerceInWebviewCommand = new DelegateCommand(OnOpenSettingEcommerceInWebview));

        private DelegateCommand _openEcommerceInBrowserCommand;
        public DelegateCommand OpenEcommerceInBrowserCommand => _openEcommerceInBrowserCommand ?? (_openEcommerceInBrowserCommand = new DelegateCommand(OnOpenEcommerceInBrowser));

        private DelegateCommand _closeCommand;
        public DelegateCommand CloseCommand => _closeCommand ?? (_closeCommand = new DelegateCommand(OnClose));
        #endregion

        #region Fields
        public string Title => "E-Commerce";
        #endregion

        #region Constructors
        public PopupCheckEcommerceViewModel() { }
        #endregion

        #region Methods
        private void OnOpenSettingEcommerceInWebview()
        {
            // The dialog opens nothing itself; it only reports the choice in the "Type" parameter
            // to the code that showed it.
            var dialogResult = new DialogParameters { { "Type", "SettingEcommerce" } };
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogResult));
        }

        private void OnOpenEcommerceInBrowser()
        {
            var dialogResult = new DialogParameters { { "Type", "WebEcommerce" } };
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogResult));
        }

        private void OnClose()
        {
            // No parameters are passed here, so a caller must check the button result before
            // reading "Type".
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        }
        #endregion

        #region Dialog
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
            // Only logs the method and type names; the incoming parameters are ignored.
            Serilog.Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
        }
        #endregion
    }
}
