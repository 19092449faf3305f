/*
 * Drives the kiosk's floating menu. Kiosk actions go out as plain text messages on the event
 * aggregator, and settings and numpad dialogs open through the dialog service. When a settings
 * dialog closes with OK, the region manager is moved back to the dashboard. Two counters shown by
 * the menu, paused products and offline transactions, are read from shared singletons at
 * construction and refreshed whenever their events fire. The hidden part of the menu is gated by
 * the passcode check in showHiddenMenu.
 */
using System;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Printer = solbeto.Model.Printer;
using solbeto.Services;
using solbeto.DatabaseServices;

namespace solbeto.ViewModels
{
    public class FloatingMenuViewModel : BindableBase
    {
        private bool _isShowHiddenMenu;
        /// <summary>
        /// SetProperty returns true only on a real change, so the paused count is re-read only on a
        /// hidden-to-shown transition. Setting true twice in a row refreshes once.
        /// </summary>
        public bool isShowHiddenMenu
        {
            get => _isShowHiddenMenu;
            set
            {
                var flagChanged = SetProperty(ref _isShowHiddenMenu, value);
                if (flagChanged && value)
                {
                    UpdatePausedProductCount();
                }
            }
        }

        private int _pausedProductCount;
        /// <summary>
        /// Number of entries in Utility.Instance.PausedProductCodes, or 0 when that collection is
        /// null.
        /// </summary>
        public int PausedProductCount
        {
            get => _pausedProductCount;
            set => SetProperty(ref _pausedProductCount, value);
        }

        private bool _hideLanguageOptions;
        public bool hideLanguageOptions
        {
            get => _hideLanguageOptions; set
            {
                SetProperty(ref _hideLanguageOptions, value);
            }
        }

        private int _transactionOfflineCount;
        /// <summary>
        /// Taken from TransactionHelper.Instance.Count() at construction and again on each
        /// TransactionOfflineSentEvent.
        /// </summary>
        public int TransactionOfflineCount
        {
            get
            {
                return _transactionOfflineCount;
            }
            set
            {
                SetProperty(ref _transactionOfflineCount, value);
            }
        }

        private readonly IDialogService _dialogService;
        private readonly IRegionManager _regionManager;
        public event Action<IDialogResult> RequestClose;
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;

        public FloatingMenuViewModel(IEventAggregator ea, IShopsRepository repository, IDialogService dialogService, IRegionManager regionManager)
        {
            _regionManager = regionManager;
            _ea = ea;
            _repository = repository;
            _dialogService = dialogService;
            // Read once here, so a later change to this setting is not seen by an existing
            // instance.
            hideLanguageOptions = Utility.Instance.SolveNorettings.hideKioskLanguageOptions;
            // Each subscription is followed by an immediate read, so both counters are correct
            // before any event has fired.
            _ea.GetEvent<TransactionOfflineSentEvent>().Subscribe(UpdateTransactionOfflineCount);
            UpdateTransactionOfflineCount();
            _ea.GetEvent<TempPauseSaleProductsChangedEvent>().Subscribe(UpdatePausedProductCount);
            UpdatePausedProductCount();

        }

        private void UpdatePausedProductCount()
        {
            PausedProductCount = Utility.Instance.PausedProductCodes != null ? Utility.Instance.PausedProductCodes.Count : 0;
        }

        /// <summary>
        /// If Count throws, the exception is swallowed and TransactionOfflineCount keeps its
        /// previous value, which is 0 on a fresh instance.
        /// </summary>
        private void UpdateTransactionOfflineCount()
        {
            try
            {
                TransactionOfflineCount = TransactionHelper.Instance.Count();
            }
            catch (Exception)
            {
            }
        }

        public void OnGotoKioskHome()
        {
            // The message text is all the event carries, so these exact strings must stay in step
            // with whatever handles KioskMessageSentEvent.
            _ea.GetEvent<KioskMessageSentEvent>().Publish("GO_HOME_PAGE");
        }

        public void OnExitKiosk()
        {
            _ea.GetEvent<KioskMessageSentEvent>().Publish("EXIT");
        }

        public void OnShowTransaction()
        {
            _ea.GetEvent<KioskMessageSentEvent>().Publish("OPEN_TRANSACTION_HISTORY");
        }

        public void OnReloadKiosk()
        {
            _ea.GetEvent<KioskMessageSentEvent>().Publish("RELOAD");
        }

        public void OnBannerSetting()
        {
            DialogParameters param = new DialogParameters();
            // Only an OK result navigates to DashboardView with isReopenKiosk set to true. Cancel
            // or any other result leaves the current view as it is.
            _dialogService.ShowDialogSafe("BannerSettingsView", null, (IDialogResult r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    Utility.Instance.NavigateToView(_regionManager, "DashboardView", new NavigationParameters { { "isReopenKiosk", true } });
                }
            });
        }

        public void OnTempPauseSaleSetting()
        {
            // The dialog's result is ignored here.
            _dialogService.ShowDialogSafe("TempPauseSaleProductSettingView", null, (IDialogResult r) =>
            {
            });
        }

        public void OnShopSetting()
        {
            DialogParameters param = new DialogParameters();
            _dialogService.ShowDialogSafe("ShopSettingView", null, (IDialogResult r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    Utility.Instance.NavigateToView(_regionManager, "DashboardView", new NavigationParameters { { "isReopenKiosk", true } });
                }
            });
        }

        public void OnKioskSetting()
        {

            _dialogService.ShowDialogSafe("KioskSettingsView", null, (IDialogResult r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    Utility.Instance.NavigateToView(_regionManager, "DashboardView", new NavigationParameters { { "isReopenKiosk", true } });
                }
            });

        }

        public void OnOpenPLUPad()
        {
            DialogParameters param = new DialogParameters();
            // Opens the PLU pad in passcode numpad type with text mode on and input shown in
            // clear; the closing result is ignored.
            param.Add("NumpadType", NumpadType.PassCode);
            param.Add("IsObfuscated", false);
            param.Add("IsTextMode", true);
            _dialogService.ShowDialogSafe("PLUPadView", param, (IDialogResult r) =>
            {

            });
        }

        /// <summary>
        /// Hiding never prompts. Showing happens at once when no passcode is configured (null or
        /// empty). Otherwise a numpad asks for it, and only an OK result with an exact match sets
        /// the flag. A wrong entry shows a message box, and a cancelled numpad leaves the menu
        /// hidden without any message.
        /// </summary>
        public void showHiddenMenu(bool value)
        {
            if (value == false)
            {
                isShowHiddenMenu = false;
                return;
            }

            var passCode = Utility.Instance.SolveNorettings.PassCode;
            if (passCode == null || passCode == "")
            {
                isShowHiddenMenu = true;
                return;
            }

            DialogParameters param = new DialogParameters();
            param.Add("Title", "Passcode".Translate());
            param.Add("ValueNumpad", "");
            param.Add("NumpadType", NumpadType.PassCode);
            param.Add("isHidePriceLayout", true);
            _dialogService.ShowDialogSafe("NumpadView", param, (IDialogResult r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var enteredPassCode = r.Parameters.GetValue<string>("TextNumpad");
                    // The configured passcode is read again at callback time, so the entry is
                    // compared with the setting as it stands when the numpad closes.
                    if (enteredPassCode != null && enteredPassCode == Utility.Instance.SolveNorettings.PassCode)
                        isShowHiddenMenu = true;
                    else
                        MessageBox.Show("Invalid passcode");
                }
            });

        }

        public void OnOpenShop()
        {
            // Full screen is left before navigating, and the dashboard is reopened with
            // isReopenShop set to true.
            _ea.GetEvent<MessageSentEvent>().Publish("ExitFullScreen");
            Utility.Instance.NavigateToView(_regionManager, "DashboardView", new NavigationParameters { { "isReopenShop", true } });
        }
    }
}
