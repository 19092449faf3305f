/*
 * Runs a Prism dialog for editing kiosk options, keeping the edits in a separate KioskSetting copy
 * until they are saved. When the dialog opens, Load copies values from the shared
 * Utility.Instance.SolveNorettings object and its ExtraSettingsObj into that copy, and turns the
 * stored comma-separated category ids into Category records from SQLite. Each toggle command flips
 * one flag on the copy and re-raises change notification for the whole object. OnSave first runs
 * the package check for the auto-reload flag, then writes every value back, persists the settings
 * through SQLiteHelper, and either closes the dialog or publishes ShopSettingsSentEvent. The
 * inactivity policy is switched off in the constructor and back on in OnDialogClosed, so that pair
 * spans the dialog's lifetime.
 */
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
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements IDialogAware, so the dialog service drives its lifecycle: OnDialogOpened starts
    /// loading, RequestClose ends the dialog with a ButtonResult, and OnDialogClosed runs cleanup.
    /// </summary>
    public class KioskSettingsViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Used only after a save: to publish ShopSettingsSentEvent when applying without closing,
        /// or MessageSentEvent when switching to kiosk mode.
        /// </summary>
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Raised with OK after a closing save and with Cancel from OnCancel; the null-conditional
        /// invoke skips the call when no host has subscribed.
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        private bool _isLoading;
        /// <summary>
        /// Set true at the start of Load and false after the category query and the final
        /// notification.
        /// </summary>
        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }


        /// <summary>
        /// Host name passed to ShowLimitPackageDialogAsync so the package-limit prompt is shown in
        /// this dialog's host.
        /// </summary>
        private const string KIOSK_SETTINGS_DIALOG_HOST = "KioskSettingsDialogHost";
        /// <summary>
        /// Translated once at construction; the null fallback keeps the bound title a non-null
        /// string.
        /// </summary>
        private string _title = "KioskSetting".Translate() ?? "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private KioskSetting _kioskSetting;
        /// <summary>
        /// Working copy edited by the toggles and by the category dialog; its values reach the
        /// shared settings only through OnSave, so closing with Cancel leaves the shared settings
        /// unchanged.
        /// </summary>
        public KioskSetting KioskSetting
        {
            get { return _kioskSetting; }
            set
            {
                SetProperty(ref _kioskSetting, value);
            }
        }
        private double _kioskBannerHeightSetting;
        public double KioskBannerHeightSetting
        {
            get { return _kioskBannerHeightSetting; }
            set
            {
                SetProperty(ref _kioskBannerHeightSetting, value);
            }
        }

        /// <summary>
        /// The order is significant: index 0 is grid and index 1 is scanner, matching the mapping
        /// that Load and OnSave apply to SelectedKioskDisplayMode.
        /// </summary>
        private List<string> _kioskDisplayModeList = new List<string> { "Grid", "Scanner" };


        public List<string> KioskDisplayModeList
        {
            get { return _kioskDisplayModeList; }
            set
            {
                SetProperty(ref _kioskDisplayModeList, value);
            }
        }

        private int _selectedKioskDisplayMode;


        private const int PACKAGE_SMART = 4;
        /// <summary>
        /// Index into KioskDisplayModeList rather than the stored string; OnSave writes "scanner"
        /// for 1 and "grid" for any other value.
        /// </summary>
        public int SelectedKioskDisplayMode
        {
            get { return _selectedKioskDisplayMode; }
            set
            {
                SetProperty(ref _selectedKioskDisplayMode, value);
            }
        }

        private int _idleCountDownMinutesLockScreen;
        /// <summary>
        /// Kept outside KioskSetting and copied directly to and from
        /// SolveNorettings.idleCountDownMinutesLockScreen.
        /// </summary>
        public int IdleCountDownMinutesLockScreen
        {
            get { return _idleCountDownMinutesLockScreen; }
            set
            {
                SetProperty(ref _idleCountDownMinutesLockScreen, value);
            }
        }

        private ObservableCollection<Category> _selectedCategoryObservableList;
        /// <summary>
        /// Categories resolved from the stored id list; Load replaces it and the category dialog's
        /// OK result replaces it, and its contents are passed back to that dialog so the current
        /// selection is restored.
        /// </summary>
        public ObservableCollection<Category> SelectedCategoryObservableList
        {
            get { return _selectedCategoryObservableList; }
            set
            {
                SetProperty(ref _selectedCategoryObservableList, value);
            }
        }



        /// <summary>
        /// SaveCommand saves and closes; ApplyCommand saves, keeps the dialog open and publishes
        /// ShopSettingsSentEvent instead.
        /// </summary>
        public DelegateCommand SaveCommand { get; private set; }
        public DelegateCommand ApplyCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        /// <summary>
        /// Each Toggle command is bound to a handler that flips one boolean on KioskSetting.
        /// </summary>
        public DelegateCommand ToggleEnableQRCodeKbankCommand { get; private set; }
        public DelegateCommand ToggleEnableQRCodeBeamCommand { get; private set; }
        public DelegateCommand ToggleEnableEDCCommand { get; private set; }
        public DelegateCommand ToggleEnablePayAtCounterCommand { get; private set; }
        public DelegateCommand ToggleEnablePromptPayCommand { get; private set; }
        public DelegateCommand ToggleEnableOnlinePayCommand { get; private set; }
        public DelegateCommand ToggleHideExitButtonCommand { get; private set; }
        public DelegateCommand ToggleHideCategoryScrollbarCommand { get; private set; }
        public DelegateCommand ToggleShowVerticalCategoryScrollBarCommand { get; private set; }
        public DelegateCommand ToggleEnableServeAtTableCommand { get; private set; }
        public DelegateCommand ToggleHideLanguageOptionsCommand { get; private set; }
        public DelegateCommand ToggleHideHomeScreenCommand { get; private set; }

        public DelegateCommand ToggleHideCategoryBarCommand { get; private set; }
        public DelegateCommand ToggleHideOptionTakeAwayOrAtShopCommand { get; private set; }
        public DelegateCommand ToggleEnablePayManualAtKioskCommand { get; private set; }
        public DelegateCommand ToggleShowRightToppingSkuImageColumnCommand { get; private set; }
        public DelegateCommand ToggleReloadShopBeforeOrderingCommand { get; private set; }
        public DelegateCommand ToggleShowMemberPointWidgetInKioskCommand { get; private set; }

        public DelegateCommand ToggleShowAllCategoryInKioskCommand { get; private set; }

        public DelegateCommand ToggleShowMainProductQtyInToppingCommand { get; private set; }

        public DelegateCommand ToggleShowSearchProductWidgetInKioskCommand { get; private set; }

        public DelegateCommand ToggleAutoOpenKioskModeAfterStartupCommand { get; private set; }

        /// <summary>
        /// Opens the category picker whose result sets kioskActiveProductCategoryDisplay.
        /// </summary>
        public DelegateCommand OpenCategoryFilterSettingCommand { get; private set; }

        public DelegateCommand OpenHelpLinkCommand { get; private set; }

        public DelegateCommand OpenBuyingKioskLinkCommand { get; private set; }

        /// <summary>
        /// Saves, then asks the application to enter kiosk mode through the event aggregator.
        /// </summary>
        public DelegateCommand SaveAndOpenKioskCommand { get; private set; }

        private UserPackageBalancesData _packageBalance;
        /// <summary>
        /// Snapshot of Utility.Instance.PackageBalance taken when the dialog opens; while it is
        /// null, the package check in VerifyEDCPackageForSpecialFeature lets every value pass.
        /// </summary>
        public UserPackageBalancesData PackageBalance
        {
            get { return _packageBalance; }
            set
            {
                SetProperty(ref _packageBalance, value);
            }
        }

        public KioskSettingsViewModel(IEventAggregator ea, IShopsRepository repository, IDialogService dialogService)
        {
            _ea = ea;
            _repository = repository;
            _dialogService = dialogService;
            // Keeps the inactivity policy off while the settings dialog exists; OnDialogClosed
            // turns it back on.
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = true;
            // ApplyCommand passes false to OnSave, which takes the publish branch instead of
            // closing.
            SaveCommand = new DelegateCommand(async () => await OnSave());
            ApplyCommand = new DelegateCommand(async () => await OnSave(false));
            SaveAndOpenKioskCommand = new DelegateCommand(OnSaveAndOpenKiosk);
            CancelCommand = new DelegateCommand(OnCancel);
            ToggleEnableQRCodeKbankCommand = new DelegateCommand(OnToggleEnableQRCodeKbank);
            ToggleEnableQRCodeBeamCommand = new DelegateCommand(OnToggleEnableQRCodeBeam);
            ToggleEnableEDCCommand = new DelegateCommand(OnToggleEnableEDC);
            ToggleEnablePayAtCounterCommand = new DelegateCommand(OnToggleEnablePayAtCounter);
            ToggleEnablePromptPayCommand = new DelegateCommand(OnToggleEnablePromptPay);
            ToggleEnableOnlinePayCommand = new DelegateCommand(OnToggleEnableOnlinePay);
            ToggleHideExitButtonCommand = new DelegateCommand(OnToggleHideExitButton);
            ToggleHideCategoryScrollbarCommand = new DelegateCommand(OnToggleHideCategoryScrollbar);
            ToggleShowVerticalCategoryScrollBarCommand = new DelegateCommand(OnToggleShowVerticalCategoryScrollBar);
            ToggleEnableServeAtTableCommand = new DelegateCommand(OnToggleEnableServeAtTable);
            ToggleHideLanguageOptionsCommand = new DelegateCommand(OnToggleHideLanguageOptions);
            ToggleHideHomeScreenCommand = new DelegateCommand(OnToggleHideHomeScreen);
            ToggleHideCategoryBarCommand = new DelegateCommand(OnToggleHideCategoryBar);
            ToggleHideOptionTakeAwayOrAtShopCommand = new DelegateCommand(OnToggleHideOptionTakeAwayOrAtShop);
            ToggleEnablePayManualAtKioskCommand = new DelegateCommand(OnToggleEnablePayManualAtKiosk);
            ToggleShowRightToppingSkuImageColumnCommand = new DelegateCommand(OnToggleShowRightToppingSkuImageColumn);
            ToggleReloadShopBeforeOrderingCommand = new DelegateCommand(OnToggleReloadShopBeforeOrdering);
            ToggleShowMemberPointWidgetInKioskCommand = new DelegateCommand(OnToggleShowMemberPointWidgetInKiosk);
            ToggleShowAllCategoryInKioskCommand = new DelegateCommand(OnToggleShowAllCategoryInKiosk);
            ToggleShowMainProductQtyInToppingCommand = new DelegateCommand(OnToggleShowMainProductQtyInTopping);
            ToggleShowSearchProductWidgetInKioskCommand = new DelegateCommand(OnToggleShowSearchProductWidgetInKiosk);
            ToggleAutoOpenKioskModeAfterStartupCommand = new DelegateCommand(OnToggleAutoOpenKioskModeAfterStartup);

            OpenCategoryFilterSettingCommand = new DelegateCommand(OnOpenCategoryFilterSettingCommand);
            // UseShellExecute is set to true so the operating system opens the address with its
            // default handler instead of treating it as an executable; .NET Core defaults this to
            // false.
            OpenHelpLinkCommand = new DelegateCommand(() =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.youtube.com/watch?v=dGTVbg9RcC0&list=PLLY3S2Fbhi2CstgMiR7vOwfzmZTMCxpEb") { UseShellExecute = true });
            });
            OpenBuyingKioskLinkCommand = new DelegateCommand(() =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.vendor.example/accessory/device/kiosk") { UseShellExecute = true });
            });
            // Created empty here so the toggles have an object to change before Load fills in the
            // stored values.
            KioskSetting = new KioskSetting();
        }

        /// <summary>
        /// Flips the flag in place. KioskSetting still points to the same object, so SetProperty
        /// would see no change; the explicit RaisePropertyChanged makes bindings re-read every
        /// field. The other toggle handlers follow the same pattern.
        /// </summary>
        private void OnToggleShowRightToppingSkuImageColumn()
        {
            KioskSetting.kioskShowRightToppingSkuImageColumn = !KioskSetting.kioskShowRightToppingSkuImageColumn;
            RaisePropertyChanged(nameof(KioskSetting));
        }

        private void OnToggleShowMemberPointWidgetInKiosk()
        {
            KioskSetting.showMemberPointWidgetInKiosk = !KioskSetting.showMemberPointWidgetInKiosk;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleShowAllCategoryInKiosk()
        {
            KioskSetting.showAllCategoryInKiosk = !KioskSetting.showAllCategoryInKiosk;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleShowMainProductQtyInTopping()
        {
            KioskSetting.showMainProductQtyInTopping = !KioskSetting.showMainProductQtyInTopping;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleShowSearchProductWidgetInKiosk()
        {
            KioskSetting.showSearchProductWidgetInKiosk = !KioskSetting.showSearchProductWidgetInKiosk;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleAutoOpenKioskModeAfterStartup()
        {
            KioskSetting.autoOpenKioskModeAfterStartup = !KioskSetting.autoOpenKioskModeAfterStartup;
            RaisePropertyChanged(nameof(KioskSetting));
        }

        private void OnOpenCategoryFilterSettingCommand()
        {
            // The current selection goes in under RestoreSpecificPrintingCategories so the picker
            // opens with it already chosen.
            var parameters = new DialogParameters
            {
                { "Title", "AddCategoryPrinter".Translate() + " v" + Utility.Instance.Version },
                { "SubTitle", "SpecifyCategoryForPrinter".Translate() },
                { "RestoreSpecificPrintingCategories", SelectedCategoryObservableList.ToList() }
            };

            _dialogService.ShowDialogSafe("SpecificPrintingCategoryView", parameters, r =>
            {
                // Only an OK result changes state; any other result keeps the previous list and id
                // string.
                if (r.Result == ButtonResult.OK)
                {
                    var specificPrintingCategories = r.Parameters.GetValue<List<Category>>("SpecificPrintingCategories");
                    SelectedCategoryObservableList = new ObservableCollection<Category>(specificPrintingCategories);
                    var ids = specificPrintingCategories.Select(x => x._id).ToList();
                    // Stores the ids comma-joined, e.g. ids "a" and "b" become "a,b", the same
                    // format that Load splits when reading it back.
                    KioskSetting.kioskActiveProductCategoryDisplay = string.Join(",", ids);
                    RaisePropertyChanged(nameof(KioskSetting));
                }
            });
        }

        /// <summary>
        /// Flips the flag first and then runs the package check, which may reset it. For example,
        /// switching it on while edc_enable is false gives true and then false, and the upgrade
        /// prompt is shown; switching it off always passes.
        /// </summary>
        private async void OnToggleReloadShopBeforeOrdering()
        {
            KioskSetting.enableAutoReloadProductsInKiosk = !KioskSetting.enableAutoReloadProductsInKiosk;
            await VerifyEDCPackageForSpecialFeature();
            RaisePropertyChanged(nameof(KioskSetting));
        }

        /// <summary>
        /// Returns false and forces enableAutoReloadProductsInKiosk off only when the flag is on, a
        /// package balance is known and its package_info.edc_enable is false; every other
        /// combination returns true and changes nothing.
        /// </summary>
        private async Task<bool> VerifyEDCPackageForSpecialFeature()
        {
            if (KioskSetting.enableAutoReloadProductsInKiosk && PackageBalance != null && !PackageBalance.package_info.edc_enable)
            {
                // open update package site
                KioskSetting.enableAutoReloadProductsInKiosk = false;
                // Notifies before the prompt is awaited, so the unchecked state is shown while the
                // prompt is open.
                RaisePropertyChanged(nameof(KioskSetting));

                await Utility.Instance.ShowLimitPackageDialogAsync("DialogPleaseUpdatePackageEDC".Translate() ?? "", "UpgradePackage".Translate() ?? "", KIOSK_SETTINGS_DIALOG_HOST, (result) =>
                {
                    // The external page opens only when the prompt's callback reports true.
                    if (result)
                    {
                        Utility.OpenUrl("https://go.vendor.example/core/package");
                    }
                });
                // False makes OnSave return before it writes anything.
                return false;
            }
            return true;
        }

        private void OnToggleEnablePayManualAtKiosk()
        {
            KioskSetting.enablePayManualAtKiosk = !KioskSetting.enablePayManualAtKiosk;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleHideOptionTakeAwayOrAtShop()
        {
            KioskSetting.hideOptionTakeAwayOrAtShop = !KioskSetting.hideOptionTakeAwayOrAtShop;
            RaisePropertyChanged(nameof(KioskSetting));
        }

        private void OnToggleHideHomeScreen()
        {
            KioskSetting.hideKioskHomeScreen = !KioskSetting.hideKioskHomeScreen;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleHideExitButton()
        {
            KioskSetting.hideExitButton = !KioskSetting.hideExitButton;
            RaisePropertyChanged(nameof(KioskSetting));
        }

        private void OnToggleEnableQRCodeKbank()
        {
            KioskSetting.enableQRCodeKbank = !KioskSetting.enableQRCodeKbank;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleEnableQRCodeBeam()
        {
            KioskSetting.enableQRCodeBeam = !KioskSetting.enableQRCodeBeam;
            RaisePropertyChanged(nameof(KioskSetting));
        }

        private void OnToggleEnableEDC()
        {
            KioskSetting.enableEDC = !KioskSetting.enableEDC;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleEnablePayAtCounter()
        {
            KioskSetting.enablePayAtCounter = !KioskSetting.enablePayAtCounter;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleEnablePromptPay()
        {
            KioskSetting.enablePromptPay = !KioskSetting.enablePromptPay;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleEnableOnlinePay()
        {
            KioskSetting.enableOnlinePay = !KioskSetting.enableOnlinePay;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleShowVerticalCategoryScrollBar()
        {
            KioskSetting.showVerticalCategoryScrollbar = !KioskSetting.showVerticalCategoryScrollbar;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleHideCategoryScrollbar()
        {
            KioskSetting.hideCategoryScrollbar = !KioskSetting.hideCategoryScrollbar;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleEnableServeAtTable()
        {
            KioskSetting.enableServeAtTable = !KioskSetting.enableServeAtTable;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleHideLanguageOptions()
        {
            KioskSetting.hideLanguageOptions = !KioskSetting.hideLanguageOptions;
            RaisePropertyChanged(nameof(KioskSetting));
        }
        private void OnToggleHideCategoryBar()
        {
            KioskSetting.hideCategoryBar = !KioskSetting.hideCategoryBar;
            RaisePropertyChanged(nameof(KioskSetting));
        }

        /// <summary>
        /// Called from OnDialogOpened without being awaited, so the dialog opens while the category
        /// query is still running; isLoading covers that interval. The ExtraSettingsObj reads use
        /// the null-forgiving operator and assume it is set.
        /// </summary>
        async void Load()
        {
            isLoading = true;

            KioskSetting.enableQRCodeKbank = Utility.Instance.SolveNorettings.enableKioskQRCodePayment;
            KioskSetting.enableEDC = Utility.Instance.SolveNorettings.enableKioskEDCPayment;
            KioskSetting.enablePayAtCounter = Utility.Instance.SolveNorettings.enableKioskPayAtCounterPayment;
            KioskSetting.enablePayManualAtKiosk = Utility.Instance.SolveNorettings.enableKioskPayManually;
            KioskSetting.enablePromptPay = Utility.Instance.SolveNorettings.enableKioskPromptPayPayment;
            KioskSetting.enableOnlinePay = Utility.Instance.SolveNorettings.enableKioskOnlinePayment;
            KioskSetting.hideExitButton = Utility.Instance.SolveNorettings.hideKioskExitButton;
            KioskSetting.hideCategoryScrollbar = Utility.Instance.SolveNorettings.hideKioskCategoryScrollbar;
            KioskSetting.enableServeAtTable = Utility.Instance.SolveNorettings.enableKioskServeAtTable;
            KioskSetting.hideLanguageOptions = Utility.Instance.SolveNorettings.hideKioskLanguageOptions;
            KioskSetting.hideKioskHomeScreen = Utility.Instance.SolveNorettings.hideKioskHomeScreen;
            KioskSetting.hideCategoryBar = Utility.Instance.SolveNorettings.hideKioskCategoryBar;
            KioskSetting.kioskBannerHeightSetting = Utility.Instance.SolveNorettings.kioskBannerHeightSetting;
            KioskSetting.hideOptionTakeAwayOrAtShop = Utility.Instance.SolveNorettings.hideOptionTakeAwayOrAtShop;
            KioskSetting.enableAutoReloadProductsInKiosk = Utility.Instance.SolveNorettings.enableAutoReloadProductsInKiosk;
            KioskSetting.showVerticalCategoryScrollbar = Utility.Instance.SolveNorettings.showVerticalCategoryScrollbar;
            KioskSetting.kioskActiveProductCategoryDisplay = Utility.Instance.SolveNorettings.kioskActiveProductCategoryDisplay;
            KioskSetting.kioskNameSetting = Utility.Instance.SolveNorettings.kioskNameSetting;
            KioskSetting.kioskShowRightToppingSkuImageColumn = Utility.Instance.SolveNorettings.kioskShowRightToppingSkuImageColumn;
            KioskSetting.showMemberPointWidgetInKiosk = Utility.Instance.SolveNorettings.ExtraSettingsObj!.showMemberPointWidgetInKiosk;
            KioskSetting.showAllCategoryInKiosk = Utility.Instance.SolveNorettings.ExtraSettingsObj!.showAllCategoryInKiosk;
            KioskSetting.showMainProductQtyInTopping = Utility.Instance.SolveNorettings.ExtraSettingsObj!.showMainProductQtyInTopping;
            KioskSetting.showSearchProductWidgetInKiosk = Utility.Instance.SolveNorettings.ExtraSettingsObj!.showSearchProductWidgetInKiosk;
            KioskSetting.autoOpenKioskModeAfterStartup = Utility.Instance.SolveNorettings.ExtraSettingsObj!.autoOpenKioskModeAfterStartup;
            KioskSetting.enableQRCodeBeam = Utility.Instance.SolveNorettings.ExtraSettingsObj!.enableKioskBeamQRPayment;
            // A missing display mode is treated as "grid".
            KioskSetting.kioskDisplayMode = Utility.Instance.SolveNorettings.ExtraSettingsObj!.kioskDisplayMode ?? "grid";
            // Only the exact lowercase "scanner" selects index 1; any other stored value selects
            // grid.
            SelectedKioskDisplayMode = KioskSetting.kioskDisplayMode == "scanner" ? 1 : 0;
            IdleCountDownMinutesLockScreen = Utility.Instance.SolveNorettings.idleCountDownMinutesLockScreen;
            // Splits the stored id string, dropping empty entries and trimming spaces; for example
            // "a, b,,c" gives "a", "b" and "c", and a null value gives an empty list.
            var ids = (KioskSetting.kioskActiveProductCategoryDisplay ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                              .Select(id => id.Trim())
                                              .ToList();
            var selectedCategoryList = await SQLiteHelper.Instance.GetCategoriesByIds(ids);
            SelectedCategoryObservableList = new ObservableCollection<Category>(selectedCategoryList);
            // One notification after all in-place assignments refreshes every binding to
            // KioskSetting at once.
            RaisePropertyChanged(nameof(KioskSetting));

            isLoading = false;
        }

        /// <summary>
        /// Copies the working values back into the shared settings object and persists it;
        /// isSaveAndClose selects between closing the dialog and only publishing an update.
        /// </summary>
        private async Task OnSave(bool isSaveAndClose = true)
        {
            // The package check runs before any write, so a rejected save leaves the shared
            // settings and the database unchanged.
            if (!await VerifyEDCPackageForSpecialFeature())
            {
                return;
            }

            Utility.Instance.SolveNorettings.enableKioskEDCPayment = KioskSetting.enableEDC;
            Utility.Instance.SolveNorettings.enableKioskQRCodePayment = KioskSetting.enableQRCodeKbank;
            Utility.Instance.SolveNorettings.enableKioskPayAtCounterPayment = KioskSetting.enablePayAtCounter;
            Utility.Instance.SolveNorettings.enableKioskPayManually = KioskSetting.enablePayManualAtKiosk;
            Utility.Instance.SolveNorettings.enableKioskPromptPayPayment = KioskSetting.enablePromptPay;
            Utility.Instance.SolveNorettings.enableKioskOnlinePayment = KioskSetting.enableOnlinePay;

            Utility.Instance.SolveNorettings.hideKioskExitButton = KioskSetting.hideExitButton;
            Utility.Instance.SolveNorettings.hideKioskCategoryScrollbar = KioskSetting.hideCategoryScrollbar;
            Utility.Instance.SolveNorettings.enableKioskServeAtTable = KioskSetting.enableServeAtTable;
            Utility.Instance.SolveNorettings.hideKioskLanguageOptions = KioskSetting.hideLanguageOptions;
            Utility.Instance.SolveNorettings.hideKioskHomeScreen = KioskSetting.hideKioskHomeScreen;
            Utility.Instance.SolveNorettings.hideKioskCategoryBar = KioskSetting.hideCategoryBar;
            Utility.Instance.SolveNorettings.kioskBannerHeightSetting = KioskSetting.kioskBannerHeightSetting;
            Utility.Instance.SolveNorettings.hideOptionTakeAwayOrAtShop = KioskSetting.hideOptionTakeAwayOrAtShop;
            Utility.Instance.SolveNorettings.enableAutoReloadProductsInKiosk = KioskSetting.enableAutoReloadProductsInKiosk;
            Utility.Instance.SolveNorettings.showVerticalCategoryScrollbar = KioskSetting.showVerticalCategoryScrollbar;
            Utility.Instance.SolveNorettings.kioskActiveProductCategoryDisplay = KioskSetting.kioskActiveProductCategoryDisplay;
            Utility.Instance.SolveNorettings.kioskNameSetting = KioskSetting.kioskNameSetting;
            Utility.Instance.SolveNorettings.kioskShowRightToppingSkuImageColumn = KioskSetting.kioskShowRightToppingSkuImageColumn;
            // Changes the extra-settings object in place and assigns it back afterwards, so the
            // display mode and the widget flags are saved together with the main settings.
            var extraSettings = Utility.Instance.SolveNorettings.ExtraSettingsObj;
            // Reverses the index mapping from Load: 1 becomes "scanner" and anything else becomes
            // "grid".
            extraSettings!.kioskDisplayMode = SelectedKioskDisplayMode == 1 ? "scanner" : "grid";
            extraSettings!.showMemberPointWidgetInKiosk = KioskSetting.showMemberPointWidgetInKiosk;
            extraSettings!.showAllCategoryInKiosk = KioskSetting.showAllCategoryInKiosk;
            extraSettings!.showMainProductQtyInTopping = KioskSetting.showMainProductQtyInTopping;
            extraSettings!.showSearchProductWidgetInKiosk = KioskSetting.showSearchProductWidgetInKiosk;
            extraSettings!.autoOpenKioskModeAfterStartup = KioskSetting.autoOpenKioskModeAfterStartup;
            extraSettings!.enableKioskBeamQRPayment = KioskSetting.enableQRCodeBeam;
            Utility.Instance.SolveNorettings.idleCountDownMinutesLockScreen = IdleCountDownMinutesLockScreen;
            Utility.Instance.SolveNorettings.ExtraSettingsObj = extraSettings;
            // Persists the whole shared settings object, including the fields this dialog does not
            // edit.
            await SQLiteHelper.Instance.Update(Utility.Instance.SolveNorettings);
            if (isSaveAndClose)
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            else
            {
                // Tells other listeners that the settings changed while this dialog stays open.
                _ea.GetEvent<ShopSettingsSentEvent>().Publish();
            }
        }

        /// <summary>
        /// Runs a closing save, then sets isDebuggingKioskMode and sends the "OpenKioskMode"
        /// message; these steps run after OnSave has finished.
        /// </summary>
        private async void OnSaveAndOpenKiosk()
        {
            await OnSave();
            Utility.Instance.isDebuggingKioskMode = true;
            _ea.GetEvent<MessageSentEvent>().Publish("OpenKioskMode");
        }

        /// <summary>
        /// Closes with Cancel without writing anything, so edits held in KioskSetting are
        /// discarded.
        /// </summary>
        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
        /// <summary>
        /// Closing is never blocked.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Turns the inactivity policy back on after it was disabled in the constructor.
        /// </summary>
        public void OnDialogClosed()
        {
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = false;
        }
        //IDialogAware
        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Captured before Load so the package check has the current balance.
            PackageBalance = Utility.Instance.PackageBalance;
            Load();
        }
    }
}
