/*
 * Carries the message and OK-button text for the package-limit dialog as change-notifying
 * properties. It holds no commands or logic, and both texts stay null until set.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using Serilog;
using solbeto.Model;
using solbeto.Services;

namespace solbeto.ViewModels
{
    public class LimitPackageDialogViewModel : BindableBase
    {
        private string _message;
        private string _okButton;

        public string Message
        {
            get { return _message; }
            set { SetProperty(ref this._message, value); }
        }

        public string OkButton
        {
            get { return _okButton; }
            set { SetProperty(ref this._okButton, value); }
        }

        public LimitPackageDialogViewModel()
        { }
    }
}
