/*
 * Shows the shopping-cart items that failed to load, which are passed in as the "ErrorProducts"
 * dialog parameter. Confirm closes the dialog with ButtonResult.OK and Cancel closes it with
 * ButtonResult.Cancel.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using solbeto.Model;
using solbeto.Extensions;

namespace solbeto.ViewModels
{
    public class ShoppingCartErrorViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Fixed Thai title, not translated through StringExtenstions.Translate.
        /// </summary>
        public string Title => "เกิดข้อผิดพลาดในการโหลดออเดอร์";

        ObservableCollection<ShoppingCartError> _errorProducts;
        public ObservableCollection<ShoppingCartError> ErrorProducts
        {
            get { return _errorProducts; }
            set { SetProperty(ref _errorProducts, value); }
        }

        DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        DelegateCommand _confirmLoadShoppingCartCommand;
        public DelegateCommand ConfirmLoadShoppingCartCommand => _confirmLoadShoppingCartCommand ?? (_confirmLoadShoppingCartCommand = new DelegateCommand(OnConfirmLoadShoppingCart));

        void OnConfirmLoadShoppingCart()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }
        void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        public event Action<IDialogResult> RequestClose;

        public ShoppingCartErrorViewModel()
        {
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Copies the passed list into a new ObservableCollection. If the key is missing,
        /// ErrorProducts stays null. Any exception, such as one from a value of the wrong type, is
        /// swallowed and leaves ErrorProducts unset.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            try
            {
                if (parameters.ContainsKey("ErrorProducts"))
                {
                    List<ShoppingCartError> errorProducts = parameters.GetValue<List<ShoppingCartError>>("ErrorProducts");
                    ErrorProducts = new ObservableCollection<ShoppingCartError>(errorProducts.ToList());
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
