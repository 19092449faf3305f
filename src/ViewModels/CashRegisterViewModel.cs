/*
 * Shows the cash registers passed in through navigation and saves the one the user picks.
 * OnNavigatedTo copies the "CashRegisterList" parameter into an observable collection for the
 * view. Choosing a register runs OnSelectedCashRegisterAsync, which stores the register as JSON in
 * the shared settings, writes the settings to SQLite, and navigates ContentRegion to DashboardView
 * with isReloadData set. It then clears the selection, and KeepAlive keeps this instance in the
 * region.
 */
using solbeto.Extensions;
using solbeto.DatabaseServices;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using Microsoft.AppCenter.Analytics;
using System.Collections.Generic;
using Realms;
using System.Collections.ObjectModel;
using solbeto.Helper;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    public class CashRegisterViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Name of the dialog host in which error alerts from this view are shown.
        /// </summary>
        private const string CASH_REGISTER_DIALOG_HOST = "CashRegisterDialogHost";

        private IRegionManager _regionManager;

        private bool _isLoading = false;
        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        private ObservableCollection<CashRegister> _cashRegisterList;
        public ObservableCollection<CashRegister> CashRegisterList {
            get => _cashRegisterList;
            set => SetProperty(ref _cashRegisterList, value);
        }

        private CashRegister _selectedCashRegister;
        public CashRegister SelectedCashRegister
        {
            get => _selectedCashRegister;
            set => SetProperty(ref _selectedCashRegister, value);
        }

        public DelegateCommand<CashRegister> SelectedCashRegisterCommand { get; private set; }

        private readonly IShopsRepository _repository;
        public bool KeepAlive => true;

        public CashRegisterViewModel(IRegionManager regionManager, IShopsRepository repository)
        {
            _regionManager = regionManager;
            _repository = repository;
            // Wraps the async handler. Exceptions are caught inside the handler, so none escape
            // the command.
            SelectedCashRegisterCommand = new DelegateCommand<CashRegister>(async param => await OnSelectedCashRegisterAsync(param));
        }

        private async Task OnSelectedCashRegisterAsync(CashRegister cashRegister)
        {
            try
            {
                // The handler acts only when the bound selection is non-null, but it saves the
                // command parameter rather than SelectedCashRegister.
                if (SelectedCashRegister != null)
                {
                    ShowLoading();
                    SolveNorettings setting = Utility.Instance.SolveNorettings;
                    string itemJson = Utility.Instance.SerializeObject(cashRegister);
                    // The shared settings object is changed in place before it is persisted, so
                    // other readers of Utility.Instance.SolveNorettings see the new register
                    // immediately.
                    setting.SelectedCashRegister = itemJson;
                    await SQLiteHelper.Instance.Update(setting);

                    NavigationParameters parameters = new NavigationParameters();
                    parameters.Add("isReloadData", true);
                    _regionManager.RequestNavigate("ContentRegion", "DashboardView", parameters);
                    SelectedCashRegister = null;

                    HideLoading();
                }
            }
            catch (Exception ex)
            {
                // On failure the selection is kept and the error is shown in this view's dialog
                // host.
                HideLoading();
                await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", CASH_REGISTER_DIALOG_HOST);
            }

        }
        private void ShowLoading() { isLoading = true; }
        private void HideLoading() { isLoading = false; }

        #region Track Analytics 
        /// <summary>
        /// Send track event what user navigate to this view.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            // Send Track Event.
            Analytics.TrackEvent("CashRegisterView", new Dictionary<string, string> {
                { "EventAction", "Navigate" }
            });
        }

        #endregion
        #region Navigation
        /// <summary>
        /// Navigation always reuses this same instance instead of creating a new one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            //Consoles
            Serilog.Log.Information($"{System.Reflection.MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");

            List<CashRegister> cashRegisterList = navigationContext.Parameters["CashRegisterList"] as List<CashRegister>;
            // A missing parameter, or one that is not a List<CashRegister>, leaves the previously
            // shown list unchanged.
            if (cashRegisterList != null) CashRegisterList = new ObservableCollection<CashRegister>(cashRegisterList);
            //Send Track Analytics.
            SendTrackNavigateAnlytics();
        }
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        #endregion
    }
}
