/*
 * Asks whether to create an order together with a new member or only an order, and reports the
 * choice through the dialog result. Each of the two commands closes with OK and a "Type" parameter
 * naming the choice, so a caller must read that parameter to tell them apart. No other path in
 * this class sets Type.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Reflection;

namespace solbeto.ViewModels
{
    public class CheckCreateMemberViewModel : BindableBase, IDialogAware
    {
        private const string CHECK_CREATE_MEMBER_DIALOG_HOST = "CheckCreateMemberDialogHost";
        private DelegateCommand _createOrderAndMemberCommand;
        public DelegateCommand CreateOrderAndMemberCommand =>
            _createOrderAndMemberCommand ?? (_createOrderAndMemberCommand = new DelegateCommand(OnCreateOrderAndMember));
        /// <summary>
        /// DialogResult Type CreateOrderAndMember
        /// </summary>
        void OnCreateOrderAndMember()
        {
            DialogParameters param = new DialogParameters();
            param.Add("Type", "CreateOrderAndMember");
            // With no listener attached to RequestClose, the null-conditional call makes the
            // command do nothing.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
        }

        private DelegateCommand _createOrderCommand;
        public DelegateCommand CreateOrderCommand =>
            _createOrderCommand ?? (_createOrderCommand = new DelegateCommand(OnCreateOrder));

        /// <summary>
        /// DialogResult Type CreateOrder
        /// </summary>
        void OnCreateOrder()
        {
            DialogParameters param = new DialogParameters();
            param.Add("Type", "CreateOrder");
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
        }
        public string Title => "";
        #region IDialogAware

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }
        /// <summary>
        /// Only logs the method and class name; the dialog parameters are not read.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
        }
        #endregion
    }
}
