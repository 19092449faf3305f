/*
 * Holds the header, content and OK-button texts for a simple dialog as change-notifying
 * properties. It has no commands or logic; the texts are whatever gets assigned after
 * construction.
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
    public class CustomHtmlFormatDialogViewModel : BindableBase
    {
        private string _headerText;
        private string _contentText;
        private string _okTextButton;

        public string HeaderText
        {
            get { return _headerText; }
            set { SetProperty(ref this._headerText, value); }
        }
        public string ContentText
        {
            get { return _contentText; }
            set { SetProperty(ref this._contentText, value); }
        }
        public string OKTextButton
        {
            get { return _okTextButton; }
            set { SetProperty(ref this._okTextButton, value); }
        }
        /// <summary>
        /// Takes no dependencies; all three texts start out null.
        /// </summary>
        public CustomHtmlFormatDialogViewModel()
        { }
    }
}
