/*
 * Lists the shops passed in by navigation so the user can search them, then moves the app's
 * session over to the shop the user picks. OnNavigatedTo reads the fromPage, StaffData and
 * ShopList parameters, and GetShopList filters OriginalShopList by SearchText into the bound
 * ShopList, numbering each entry. Picking a shop runs OnSelectedBranch. It switches the server
 * session and the local databases, saves the branch for the staff member, and then uses the shop's
 * cash registers to choose the next view. The grid and expanded display flags are read from the
 * stored settings and written back whenever either one is set.
 */
using LibVLCSharp.Shared;
using Microsoft.AppCenter.Analytics;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using Utils = solbeto.Helper.Utility;

namespace solbeto.ViewModels
{
    public class BranchViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Constructor and Variable
        /// <summary>
        /// Dialog host name passed to every alert raised here, so those dialogs open inside this
        /// view's host.
        /// </summary>
        private const string BRANCH_DIALOG_HOST = "BranchDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IRegionManager _regionManager;
        private readonly IShopsRepository _shopRepository;

        public BranchViewModel(IEventAggregator ea, IRegionManager regionManager, IShopsRepository repository)
        {
            _ea = ea;
            _regionManager = regionManager;
            _shopRepository = repository;

            // SearchText must not be null, because GetShopList passes it to IndexOf. An empty
            // string matches at position 0, so every shop is listed until text is typed.
            SearchText = "";
            var extraSettings = Utils.Instance.SolveNorettings.ExtraSettingsObj;
            // Sets the backing fields directly rather than the properties, so building the view
            // model does not run SaveBranchViewSettings.
            _isGridViewMode = extraSettings.branchViewIsGridViewMode;
            _isExpandedMode = extraSettings.branchViewIsExpandedMode;
            HintText = "Search by code";
        }

        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        private string _fromPage;
        public string FromPage
        {
            get { return _fromPage; }
            set { SetProperty(ref _fromPage, value); }
        }

        private string _hintText;
        public string HintText
        {
            get { return _hintText; }
            set { SetProperty(ref _hintText, value); }
        }

        private string _searchText;
        public string SearchText
        {
            get { return _searchText; }
            set { SetProperty(ref _searchText, value); }
        }

        private string _bannerPath = "";
        public string BannerPath
        {
            get { return _bannerPath; }
            set { SetProperty(ref _bannerPath, value); }
        }

        private bool _isGridViewMode;
        public bool IsGridViewMode
        {
            get { return _isGridViewMode; }
            // SaveBranchViewSettings runs after every set, even when SetProperty finds the value
            // unchanged.
            set { SetProperty(ref _isGridViewMode, value); SaveBranchViewSettings(); }
        }

        private bool _isExpandedMode;
        public bool IsExpandedMode
        {
            get { return _isExpandedMode; }
            set { SetProperty(ref _isExpandedMode, value); SaveBranchViewSettings(); }
        }

        private Staff _staffData;
        public Staff StaffData
        {
            get { return _staffData; }
            set { SetProperty(ref _staffData, value); }
        }

        /// <summary>
        /// Unfiltered source list from navigation. ShopList holds the same Shop objects, so the
        /// index set in GetShopList also appears on these entries.
        /// </summary>
        private List<Shop> _originalShopList;
        public List<Shop> OriginalShopList
        {
            get { return _originalShopList; }
            set { SetProperty(ref _originalShopList, value); }
        }

        private ObservableCollection<Shop> _shopList;
        public ObservableCollection<Shop> ShopList
        {
            get { return _shopList; }
            set { SetProperty(ref _shopList, value); }
        }

        private Shop _selectedShop;
        public Shop SelectedShop
        {
            get { return _selectedShop; }
            set { SetProperty(ref _selectedShop, value); }
        }

        private List<CashRegister> _cashRegisterList;
        public List<CashRegister> CashRegisterList
        {
            get { return _cashRegisterList; }
            set { SetProperty(ref _cashRegisterList, value); }
        }

        private DelegateCommand<Shop> _selectedBranchCommand;
        public DelegateCommand<Shop> SelectedBranchCommand =>
            _selectedBranchCommand ?? (_selectedBranchCommand = new DelegateCommand<Shop>(OnSelectedBranch));

        private DelegateCommand _toggleViewModeCommand;
        public DelegateCommand ToggleViewModeCommand =>
            _toggleViewModeCommand ?? (_toggleViewModeCommand = new DelegateCommand(OnToggleViewMode));

        private DelegateCommand _toggleExpandModeCommand;
        public DelegateCommand ToggleExpandModeCommand =>
            _toggleExpandModeCommand ?? (_toggleExpandModeCommand = new DelegateCommand(OnToggleExpandMode));

        #endregion

        /// <summary>
        /// Specify whether you want a new instance when you navigate. If KeepAlive = false on your View then it will new every time you navigate, but if KeepAlive = true it will new first time you navigate and after that you will navigate to same view.
        /// </summary>
        public Boolean KeepAlive => true;

        private void OnToggleViewMode()
        {
            IsGridViewMode = !IsGridViewMode;
        }

        private void OnToggleExpandMode()
        {
            IsExpandedMode = !IsExpandedMode;
        }

        /// <summary>
        /// Copies both current flags into the stored extra settings object and writes the settings
        /// through SQLiteHelper. Any exception is discarded, so the caller never sees the result of
        /// the write.
        /// </summary>
        private async void SaveBranchViewSettings()
        {
            try
            {
                var settings = Utils.Instance.SolveNorettings;
                var extraSettings = settings.ExtraSettingsObj;
                extraSettings.branchViewIsExpandedMode = IsExpandedMode;
                extraSettings.branchViewIsGridViewMode = IsGridViewMode;
                // Assigns the extra settings object back to the settings before the update, so the
                // changed flags are part of what gets stored.
                settings.ExtraSettingsObj = extraSettings;
                await SQLiteHelper.Instance.Update(settings);
            }
            catch (Exception) { }
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            this.isLoading = false;
        }

        /// <summary>
        /// Handles three cases: the current shop (refused), a shop without access (informational
        /// dialog), or a full switch to the picked shop.
        /// </summary>
        private async void OnSelectedBranch(Shop shop)
        {
            try
            {
                ShowLoading();
                // The current shop's database can be picked again only when arriving from
                // LoginView. If FromPage is null, Equals throws, and the catch block shows the
                // error instead.
                if (FromPage.Equals("LoginView") == false && shop.dbname.Equals(Utils.Instance.SolveNorettings.DBName))
                {
                    HideLoading();
                    Utils.Instance.ShowAlertDialogAsync("", "ไม่สามารถเลือกสาขาปัจจุบันได้", "", BRANCH_DIALOG_HOST);
                }
                else if (shop.is_access == false)
                {
                    HideLoading();
                    // The callback returns at once, so the dialog only informs the user and
                    // nothing follows it.
                    await Utils.Instance.ShowLimitPackageDialogAsync("กรุณาติดต่อเจ้าหน้าที่ เพื่อใช้งาน\n\n", "ปิด", BRANCH_DIALOG_HOST, isTrue =>
                    {
                        return;
                    });
                }
                else
                {
                    // The new title is published before the server call, so it is already shown by
                    // the time the switch runs.
                    _ea.GetEvent<TitleSentEvent>().Publish(new StringData()
                    {
                        name = "Title",
                        value = shop.name
                    });
                    SelectedShop = null;
                    // Order matters here. The new token and the response's dbname are stored
                    // first, then the three helpers reopen on that dbname, and only then are later
                    // calls made with the new token.
                    var response = await _shopRepository.SwitchShopSessionAsync(shop._id);
                    var token = response.token;
                    await Utils.Instance.SetTokenAsync(token, response.token_expired_at, response.refresh_token, response.refresh_token_expired_at);
                    await Utils.Instance.SetDbNameAsync(response.shop.dbname);
                    PauseSaleHelper.Instance.ReOpenDB(response.shop.dbname);
                    TransactionHelper.Instance.ReOpenDB(response.shop.dbname);
                    SQLiteHelper.InstanceCustoms.ReOpenDB(response.shop.dbname);
                    await _shopRepository.SetSelectBranchAsync(StaffData._id, shop._id, token);

                    Utils.Instance.ShopInfo = shop.name + " (" + shop.branch + ") [" + shop.telephone + "]";
                    App.SetSentryUserContext(Utils.Instance.SolveNorettings.Email, response.shop.dbname, Utils.Instance.ShopInfo, Utils.Instance.StaffInfo);
                    // The result decides the navigation below: 0 registers clears the saved
                    // selection and reloads the dashboard, 1 is saved automatically, and any other
                    // count opens CashRegisterView so the user can choose.
                    CashRegisterList = await _shopRepository.LoadCashRegisterAsync(token);

                    // If the list is null, ?.Count gives null, which equals neither 0 nor 1, so
                    // the else branch navigates to CashRegisterView with a null list.
                    if (CashRegisterList?.Count == 0)
                    {
                        var settings = Utils.Instance.SolveNorettings;
                        settings.SelectedCashRegister = "";
                        await SQLiteHelper.Instance.Update(settings);
                        NavigationParameters navSyncParam = new NavigationParameters();
                        navSyncParam.Add("isReloadData", true);
                        _regionManager.RequestNavigate("ContentRegion", "DashboardView", navSyncParam);
                    }
                    else if (CashRegisterList?.Count == 1)
                    {
                        // The only register is stored serialized in SelectedCashRegister, so the
                        // user does not have to pick it.
                        var selectedCashRegister = Utils.Instance.SerializeObject(CashRegisterList[0]);

                        var settings = Utils.Instance.SolveNorettings;
                        settings.SelectedCashRegister = selectedCashRegister;
                        await SQLiteHelper.Instance.Update(settings);
                        NavigationParameters navSyncParam = new NavigationParameters();
                        navSyncParam.Add("isReloadData", true);
                        _regionManager.RequestNavigate("ContentRegion", "DashboardView", navSyncParam);
                    }
                    else
                    {
                        NavigationParameters navSyncParam = new NavigationParameters();
                        navSyncParam.Add("CashRegisterList", CashRegisterList);
                        _regionManager.RequestNavigate("ContentRegion", "CashRegisterView", navSyncParam);
                    }
                    HideLoading();
                }
            }
            catch (Exception ex)
            {
                // Steps finished before the failure, such as the stored token or reopened
                // databases, are not rolled back. Only the loading flag is reset and the exception
                // message shown.
                HideLoading();
                await Utils.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", BRANCH_DIALOG_HOST);
            }
        }

        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("BranchView", new Dictionary<string, string> {
                { "EventAction", "Navigate" }
            });
        }

        #region NavigationAware
        /// <summary>
        /// Returning true makes Prism reuse this instance for every navigation to the view.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}" + "\n");
            // A missing fromPage parameter leaves FromPage null.
            FromPage = navigationContext.Parameters["fromPage"] as string;
            var staff = navigationContext.Parameters["StaffData"] as Staff;

            // When StaffData is absent, the value from an earlier navigation stays, because the
            // instance is reused.
            if (staff != null)
            {
                StaffData = staff;
            }

            // A new collection is created before filtering, so items from a previous visit are not
            // carried over.
            ShopList = new ObservableCollection<Shop>();
            OriginalShopList = navigationContext.Parameters["ShopList"] as List<Shop>;
            GetShopList();
            SendTrackNavigateAnlytics();
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// Keeps the shops whose name contains SearchText, ignoring case, and numbers them from 1
        /// in list order. For example, Alpha, Beta and alphabet with "alp" become Alpha=1 and
        /// alphabet=2. The SearchText setter does not call this method, so the list refreshes only
        /// when this method is run.
        /// </summary>
        public void GetShopList()
        {
            int index = 1;
            if (OriginalShopList != null)
            {
                var result = OriginalShopList.Where(shop => shop.name.IndexOf(this.SearchText, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                ShopList.Clear();
                ShopList.AddRange(result.Select(shop => { shop.index = index++; return shop; }).ToList());
            }
            else
            {
                ShopList.Clear();
            }
        }
        #endregion
    }
}
