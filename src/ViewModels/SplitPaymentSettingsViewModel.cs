/*
 * Dialog view model that edits three split-table display settings: font size, whether product
 * images show and whether row indexes show. When the dialog opens it copies the values from the
 * shared settings object into its bindable properties, and saving writes them back onto that
 * object and persists the whole settings record through the SQLite helper before closing with OK.
 * Cancel closes with a Cancel result and writes nothing. Both commands are created lazily on first
 * access.
 */
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Reflection;

namespace solbeto.ViewModels
{
    public class SplitPaymentSettingsViewModel : BindableBase, IDialogAware
    {
        private string _title = "Split Table Settings";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        
        /// <summary>
        /// Starts at 16 until the dialog opens; OnDialogOpened also falls back to 16 when the
        /// stored value is below 10.
        /// </summary>
        private float _splitTableFontSize = 16f;
        public float SplitTableFontSize
        {
            get { return _splitTableFontSize; }
            set { SetProperty(ref _splitTableFontSize, value); }
        }

        private bool _isShowProductImageInSplitTable;
        public bool IsShowProductImageInSplitTable
        {
            get { return _isShowProductImageInSplitTable; }
            set { SetProperty(ref _isShowProductImageInSplitTable, value); }
        }

        private bool _isShowIndexInSplitTable = true;
        public bool IsShowIndexInSplitTable
        {
            get { return _isShowIndexInSplitTable; }
            set { SetProperty(ref _isShowIndexInSplitTable, value); }
        }


        private DelegateCommand _saveCommand;
        public DelegateCommand SaveCommand =>
            _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        public event Action<IDialogResult> RequestClose;

        public SplitPaymentSettingsViewModel()
        {
        }

        /// <summary>
        /// The three values are written onto the shared ExtraSettingsObj, which is assigned back
        /// before the whole settings record goes to Update. RequestClose is raised only after the
        /// awaited update returns, so if anything throws, the error is logged and the dialog stays
        /// open.
        /// </summary>
        private async void OnSave()
        {
            try
            {
                var extraSettings = Utility.Instance.SolveNorettings.ExtraSettingsObj;

                extraSettings.splitTableFontSize = this.SplitTableFontSize;
                extraSettings.isShowProductImageInSplitTable = this.IsShowProductImageInSplitTable;
                extraSettings.isShowIndexInSplitTable = this.IsShowIndexInSplitTable;

                Utility.Instance.SolveNorettings.ExtraSettingsObj = extraSettings;
                await SQLiteHelper.Instance.Update(Utility.Instance.SolveNorettings);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            catch (Exception ex)
            {
                Log.Error(ex, MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            }
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Load values from current settings
            var extraSettings = Utility.Instance.SolveNorettings.ExtraSettingsObj;
            this.SplitTableFontSize = extraSettings.splitTableFontSize;
            
            // For example, a stored size of 8, or 0 when it was never set, is shown as 16. Saving
            // then stores 16.
            if (this.SplitTableFontSize < 10)
                this.SplitTableFontSize = 16f; // Default minimum
                
            this.IsShowProductImageInSplitTable = extraSettings.isShowProductImageInSplitTable;
            this.IsShowIndexInSplitTable = extraSettings.isShowIndexInSplitTable;
        }
    }
}
