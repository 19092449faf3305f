/*
 * Holds kitchen display settings for a Prism dialog as bindable properties for a view to bind to,
 * and creates its commands lazily. The Test and Save commands share one enable rule, OnCanSave,
 * which needs ShowId to contain non-whitespace text. The ShowId setter re-evaluates both commands
 * whenever its value changes. Cancel closes the dialog through RequestClose with ButtonResult.No,
 * and opening the dialog writes a log line naming the method and this type.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
    public class KitchenDisplaySettingsViewModel : BindableBase, IDialogAware
    {
        #region Fields
        /// <summary>
        /// Starts empty rather than null, so a binding to Title shows nothing until a caller sets
        /// it.
        /// </summary>
        private string _title = "";
        private const string KITCHEN_DISPLAY_LIST_DIALOG_HOST = "KitchenDisplayListDialogHost";
        private readonly IEventAggregator _ea;
        private readonly RealmManager _realmManager;
        private readonly IShopsRepository _repository;
        private readonly IDialogService _dialogService;
        private bool _isLoading;
        private bool _isUpdate;
        private string _showId;
        private string _ipAddress;
        private string _kitchenName;
        private KitchenDisplayData _selectedKitchenDisplay;
        private ObservableCollection<Category> _selectedCategoryObservableList;
        private Shop _shopSetting;
        private SolveNorettings _solveNorettings;
        #endregion

        #region Commands
        private DelegateCommand _connectKitchenDisplayCommand;
        /// <summary>
        /// Each command property creates its DelegateCommand on first read and returns that same
        /// instance afterwards, so bindings and RaiseCanExecuteChanged calls act on one object.
        /// </summary>
        public DelegateCommand ConnectKitchenDisplayCommand => _connectKitchenDisplayCommand ?? (_connectKitchenDisplayCommand = new DelegateCommand(OnConnectKitchenDisplayAsync));

        private DelegateCommand _clickSpecificCategoryDisplayCommand;
        public DelegateCommand ClickSpecificCategoryDisplayCommand => _clickSpecificCategoryDisplayCommand ?? (_clickSpecificCategoryDisplayCommand = new DelegateCommand(OnClickSpecificCategoryDisplay));

        private DelegateCommand _deleteKitchenDisplayCommand;
        public DelegateCommand DeleteKitchenDisplayCommand => _deleteKitchenDisplayCommand ?? (_deleteKitchenDisplayCommand = new DelegateCommand(OnDeleteKitchenDisplay));

        private DelegateCommand _testCommand;
        /// <summary>
        /// TestCommand and SaveCommand both use OnCanSave as their can-execute check, so they are
        /// enabled or disabled together.
        /// </summary>
        public DelegateCommand TestCommand => _testCommand ?? (_testCommand = new DelegateCommand(OnTest, OnCanSave));

        private DelegateCommand _saveCommand;
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave, OnCanSave));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));
        #endregion

        #region Constructors

        public KitchenDisplaySettingsViewModel(
            IEventAggregator ea,
            IDialogService dialogService,
            IShopsRepository repository
        )
        {
            
            _ea = ea;
            // RealmManager is created here with new instead of being injected, so each view model
            // instance gets its own.
            _realmManager = new RealmManager();
            _repository = repository;
            _dialogService = dialogService;
        }
        #endregion

        #region Properties

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }
        public bool isUpdate
        {
            get => _isUpdate;
            set => SetProperty(ref _isUpdate, value);
        }
        public string ShowId
        {
            get => _showId;
            set
            {
                // SetProperty returns true only when the value actually changed, so assigning the
                // same ShowId again does not re-query the commands.
                if (SetProperty(ref _showId, value))
                {
                    // The null-conditional calls skip a command whose property has not been read
                    // yet; such a command has no bindings to notify, and it evaluates OnCanSave
                    // when first queried.
                    _testCommand?.RaiseCanExecuteChanged();
                    _saveCommand?.RaiseCanExecuteChanged();
                }
            }
        }
        public string IpAddress
        {
            get => _ipAddress;
            set => SetProperty(ref _ipAddress, value);
        }
        public string KitchenName
        {
            get => _kitchenName;
            set => SetProperty(ref _kitchenName, value);
        }
        public KitchenDisplayData SelectedKitchenDisplay
        {
            get => _selectedKitchenDisplay;
            set => SetProperty(ref _selectedKitchenDisplay, value);
        }
        public ObservableCollection<Category> SelectedCategoryObservableList
        {
            get => _selectedCategoryObservableList;
            set => SetProperty(ref _selectedCategoryObservableList, value);
        }
        public Shop ShopSetting
        {
            get => _shopSetting;
            set => SetProperty(ref _shopSetting, value);
        }
        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }
        #endregion

        #region Methods
        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        private void OnConnectKitchenDisplayAsync()
        {
           
        }

        private void OnClickSpecificCategoryDisplay()
        {
            
        }
        private void OnDeleteKitchenDisplay()
        {
            
        }
        private void OnTest()
        {
            
        }
        private bool OnCanSave()
        {
            // Example: null, "" and "   " all give false and disable Test and Save, while "7"
            // gives true.
            return !string.IsNullOrWhiteSpace(ShowId);
        }
        private void OnSave()
        {
            
        }
        private void OnCancel()
        {
            // ButtonResult.No with no parameters tells the caller the dialog was dismissed, with
            // nothing to read back.
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        }
        #endregion

        #region Dialog
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            // Returning true lets Prism close the dialog whenever RequestClose is raised.
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // GetCurrentMethod().Name gives "OnDialogOpened", so the log line reads
            // "OnDialogOpened KitchenDisplaySettingsViewModel" followed by a newline; the dialog
            // parameters are not read.
            Serilog.Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
        }
        #endregion
    }
}
