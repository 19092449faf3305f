/*
 * Backs the options dialog shown for a restaurant table. It takes a PauseSale from the "PauseSale"
 * parameter and puts its name in the title. Each option command closes with OK and a
 * "SelectedOption" string that names the choice, and the caller acts on that string. Cancel closes
 * with Cancel and no parameters.
 */
using System;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;

namespace solbeto.ViewModels
{
    // ViewModel for Long press table showing options
    public class TableLongPressOptionsViewModel : BindableBase, IDialogAware
    {
        private PauseSale _pauseSale;
        /// <summary>
        /// Translated once, when the instance is created. OnDialogOpened replaces it when a
        /// PauseSale is passed.
        /// </summary>
        private string _title = "TableOptions".Translate();

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public PauseSale PauseSale
        {
            get => _pauseSale;
            set => SetProperty(ref _pauseSale, value);
        }

        public event Action<IDialogResult> RequestClose;

        private DelegateCommand _addSubTableCommand;
        public DelegateCommand AddSubTableCommand => _addSubTableCommand ??
            (_addSubTableCommand = new DelegateCommand(OnAddSubTable));

        private DelegateCommand _addToMainTableCommand;
        public DelegateCommand AddToMainTableCommand => _addToMainTableCommand ??
            (_addToMainTableCommand = new DelegateCommand(OnAddToMainTable));

        private DelegateCommand _openSubTableWindowsCommand;
        public DelegateCommand OpenSubTableWindowsCommand => _openSubTableWindowsCommand ??
            (_openSubTableWindowsCommand = new DelegateCommand(OnOpenSubTableWindows));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand => _cancelCommand ??
            (_cancelCommand = new DelegateCommand(OnCancel));

        public TableLongPressOptionsViewModel()
        {
        }

        /// <summary>
        /// All option commands go through this method, so the receiver tells the choices apart only
        /// by the string. Example: AddSubTableCommand closes with OK and SelectedOption
        /// "AddSubTable". Any renamed string must be renamed on the receiving side too.
        /// </summary>
        private void CloseWithResult(string option)
        {
            var parameters = new DialogParameters();
            parameters.Add("SelectedOption", option);
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }

        private void OnAddSubTable()
        {
            CloseWithResult("AddSubTable");
        }

        private void OnAddToMainTable()
        {
            CloseWithResult("AddToMainTable");
        }

        private void OnOpenSubTableWindows()
        {
            CloseWithResult("OpenSubTableWindows");
        }

        private void OnSplitPayment()
        {
            CloseWithResult("SplitPayment");
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // A null PauseSale leaves the translated default title in place.
            PauseSale = parameters.GetValue<PauseSale>("PauseSale");
            if (PauseSale != null)
            {
                // The title joins the translated table label and the sale's name with a space
                // between them.
                Title = $"{"RestaurantTable".Translate()} {PauseSale.name}";
            }
        }

        public bool CanCloseDialog() => true;
        public void OnDialogClosed() { }
    }
}
