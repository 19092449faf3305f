/*
 * Handles the shop screen's header and profile actions: switching or changing branch, exiting to
 * the dashboard, logging out, opening webview pages, refreshing, font scale and bill discounts.
 * Most actions report progress through the shared ShowLoading/HideLoading pair and report errors
 * through dialogs on SHOP_DIALOG_HOST. Web pages are opened by publishing a StringData on
 * ShopSentEvent, either named "Address" with a full URL or named after a webview command. Branch
 * change and logout share a pattern: a clocked-in staff member first goes through
 * CloseTimeStampingView, then optionally SummaryTimeStampingView, and only then are local data
 * cleared and the region navigated.
 */
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Sinks.File;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;


using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;




using CashRegister = solbeto.Model.CashRegister;


using Exception = System.Exception;
using Model = solbeto.Model;
using Services = solbeto.Services;
using Shop = solbeto.Model.Shop;

using LibVLCSharp.Shared;
using Cursors = System.Windows.Input.Cursors;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region open dialog

        /// <summary>
        /// Signs the owner into another branch through a temporary session and opens its dashboard
        /// in the webview. The storage mirror is cleared and the restore script installed for the
        /// new database before the URL is built. When the call returns no shop, the server's
        /// message is shown, or a fixed fallback message if that is blank, and nothing is
        /// published. SelectedManageBranch is set before the call, so it keeps the chosen shop even
        /// when the switch fails.
        /// </summary>
        private async void OnSwitchManageBranchForOwner(Shop shop)
        {
            try
            {
                ShowLoading();
                HidePopup();
                SelectedManageBranch = shop;
                var response = await _repository.SwitchShopTemporarySessionAsync(shop._id);
                if (response?.shop != null)
                {
                    WebStorageMirrorService.ClearOnLogout();
                    await WebStorageMirrorService.InstallRestoreScriptAsync(response.shop.dbname);
                }

                if (response?.shop == null)
                {
                    HideLoading();
                    var errorMessage = !string.IsNullOrWhiteSpace(response?.message)
                        ? response.message
                        : "เกิดข้อผิดพลาด โปรดตรวจสอบการเชื่อมต่ออินเทอร์เน็ต";
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), errorMessage, "", SHOP_DIALOG_HOST);
                    return;
                }

                var webAddress = Utility.Instance.GetBaseUrlWebview();
                var platform = "windows";
                var clearQuery = "&clear=true";
                var pageQuery = "&page=dashboard";
                var enterModeQuery = "&enter_mode=disabled_shop";
                var cashRegisterQuery = "";
                // Adds the cash register id only when a register has been chosen. The setting
                // holds the register as JSON, so it is deserialized just to read its _id.
                if (!string.IsNullOrWhiteSpace(SolveNorettings.SelectedCashRegister))
                {
                    var cashRegisterData = JsonConvert.DeserializeObject<CashRegister>(SolveNorettings.SelectedCashRegister);
                    cashRegisterQuery = "&cash_register=" + cashRegisterData._id;
                }
                // webAddress is a format string. Its placeholders {0} to {5} take, in order, the
                // session token, platform, database name and the clear, page and enter-mode
                // queries. The cash register and version parameters are appended after formatting,
                // so they come last in the query string.
                var address = string.Format(webAddress, response.token, platform, response.shop.dbname, clearQuery, pageQuery, enterModeQuery) + cashRegisterQuery + "&version=" + Utility.Instance.Version;
                var shopData = new StringData { name = "Address", value = address };

                _ea.GetEvent<ShopSentEvent>().Publish(shopData);
                HideLoading();
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                HideLoading();
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Asks for confirmation before changing branch, but only when another accessible branch
        /// exists. With no such branch it shows the empty-branch message and no confirm dialog.
        /// </summary>
        private void OnConfirmChangeBranch()
        {
            try
            {
                HidePopup();
                if (!HasOtherBranchToSwitch())
                {
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), StringExtenstions.Translate("DialogConfirmChangeBranchEmptyContent"), "", SHOP_DIALOG_HOST);
                    return;
                }

                Utility.Instance.ShowConfirmDialog(StringExtenstions.Translate("DialogConfirmChangeBranchTitle"), StringExtenstions.Translate("DialogConfirmChangeBranchContent"), StringExtenstions.Translate("DialogConfirmBtn"), StringExtenstions.Translate("DialogCancelBtn"), SHOP_DIALOG_HOST, result =>
                {
                    // Loading is shown before the answer is checked, so the cancel branch must
                    // hide it again. Every exit of OnCheckBeforeChangeBranch is expected to handle
                    // it in the same way.
                    ShowLoading();
                    if (result)
                        OnCheckBeforeChangeBranch();
                    else
                        HideLoading();
                });
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// True when at least one branch in BranchList is accessible and has a dbname other than
        /// the current one. For example, with current "a" and branches a (accessible) and b (not
        /// accessible), the result is false. A null BranchList also gives false.
        /// </summary>
        bool HasOtherBranchToSwitch()
        {
            var currentDbName = SolveNorettings.DBName;
            return BranchList != null && BranchList.Any(shop => shop.is_access && !string.Equals(shop.dbname, currentDbName));
        }

        /// <summary>
        /// Checks the branch condition again after the confirm dialog, then closes the staff
        /// member's time stamp if they are clocked in. Only after that does it leave for the branch
        /// page.
        /// </summary>
        void OnCheckBeforeChangeBranch()
        {
            if (HasOtherBranchToSwitch())
            {
                isClockIn = SolveNorettings.isClockIn;
                if (isClockIn)
                {
                    var closeTimeStampingParams = new DialogParameters();
                    closeTimeStampingParams.Add("Staff", StaffData);
                    closeTimeStampingParams.Add("StaffList", StaffList);
                    closeTimeStampingParams.Add("PermissionData", Permission);
                    closeTimeStampingParams.Add("ShopSetting", ShopSetting);
                    // actionType tells the time-stamping dialog which flow opened it; the logout
                    // path passes "logout" instead.
                    closeTimeStampingParams.Add("actionType", "change_branch");

                    _dialogService.ShowDialogSafe("CloseTimeStampingView", closeTimeStampingParams, r => {
                        if (r.Result == ButtonResult.OK)
                        {
                            HidePopup();
                            var SummaryClockSchedulePermission = Permission?.summary_clock_schedule_access == true;
                            // The summary dialog opens only when the close dialog returned summary
                            // data and the user has summary permission. ShopSetting is added to
                            // the returned parameters and passed on. Either way, GoToBranchPage
                            // runs once the dialogs are done.
                            if (r.Parameters.ContainsKey("SummaryClockSchedule") && SummaryClockSchedulePermission)
                            {
                                r.Parameters.Add("ShopSetting", ShopSetting);
                                _dialogService.ShowDialogSafe("SummaryTimeStampingView", r.Parameters, _ => {
                                    GoToBranchPage();
                                });
                            }
                            else
                                GoToBranchPage();
                        }
                        else
                            HideLoading();
                    });
                }
                else
                    GoToBranchPage();
            }
            else
            {
                HideLoading();
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), StringExtenstions.Translate("DialogConfirmChangeBranchEmptyContent"), "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Clears every local store before navigating: the web storage mirror, Realm, Utility data
        /// and, through ClearCacheSentEvent, any cache subscribers. This keeps the next branch from
        /// seeing this branch's data. BranchList is copied with ToList so the branch page receives
        /// its own list.
        /// </summary>
        private async void GoToBranchPage()
        {
            WebStorageMirrorService.ClearOnLogout();
            _realmManager.ClearDataLogout();
            await Utility.Instance.ClearDataLogoutAsync();
            _ea.GetEvent<ClearCacheSentEvent>().Publish();
            // Navigate
            var parameters = new NavigationParameters();
            parameters.Add("StaffData", StaffData);
            parameters.Add("ShopList", BranchList.ToList());
            parameters.Add("fromPage", "ShopTabsView");
            _regionManager.RequestNavigate("ContentRegion", "BranchView", parameters);
            SendTrackAnlytics("ChangeBranch", "StaffProfileView");
        }

        /// <summary>
        /// Asks before returning to the dashboard. It does nothing while a transaction is being
        /// processed.
        /// </summary>
        private void OnExitToDashboard()
        {
            try
            {
                if (Utility.Instance.isProcessingTransaction) return;

                // isExiting stops repeated clicks from opening stacked confirm dialogs. It is
                // reset in the callback whatever the answer, so the next click can ask again.
                if (!isExiting)
                {
                    isExiting = true;
                    Utility.Instance.ShowConfirmDialog("", StringExtenstions.Translate("ExitConfirmMessage"), StringExtenstions.Translate("Yes"), StringExtenstions.Translate("No"), SHOP_DIALOG_HOST, result => {
                        isExiting = false;
                        if (result)
                        {
                            // The AI camera suggestion is closed before leaving, so it does not
                            // stay open over the dashboard.
                            CloseAICameraSuggestion();
                            _regionManager.RequestNavigate("ContentRegion", "DashboardView");
                        }
                    });
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Chooses the logout path. Pending offline transactions come first, then admin mode, then
        /// clock-out, then a plain confirmation.
        /// </summary>
        private async Task OnCheckBeforeLogoutAsync()
        {
            HidePopup();
            TransactionOfflineCount = TransactionHelper.Instance.Count();
            // With offline transactions pending, the user either opens TransactionView in "Fail"
            // mode to sync them, which does not log out, or skips and logs out at once. The method
            // returns here in both cases, so the later paths never run.
            if (TransactionOfflineCount > 0)
            {
                try
                {
                    Utility.Instance.ShowConfirmDialog("", StringExtenstions.Translate("DialogConfirmRefreshLastDataTitle"), StringExtenstions.Translate("DialogSyncOfflineBtn"), StringExtenstions.Translate("Skip"), SHOP_DIALOG_HOST, result =>
                    {
                        if (result)
                        {
                            var transParameters = new DialogParameters();
                            transParameters.Add("Mode", "Fail");
                            transParameters.Add("ShopSetting", ShopSetting);
                            _dialogService.ShowDialogSafe("TransactionView", transParameters, _ => { });
                        }
                        else
                        {
                            OnLogout();
                        }
                    });


                }
                catch (Exception e)
                {
                    _logError.Error(e, e.Message);
                }
                return;
            }


            // Admin mode logs out immediately, with no confirmation and no clock-out. It uses the
            // same clearing order as OnLogout but shows no loading and has no error handling of
            // its own.
            var isAdmin = Properties.Settings.Default.isEnableModeAdmin;
            if (isAdmin)
            {
                WebStorageMirrorService.ClearOnLogout();
                await _repository.Logout();
                _realmManager.ClearDataLogout();
                await Utility.Instance.ClearDataLogoutAsync();
                _ea.GetEvent<ClearCacheSentEvent>().Publish();
                _regionManager.RequestNavigate("ContentRegion", "LoginView");
            }
            else
            {
                isClockIn = SolveNorettings.isClockIn;
                // A clocked-in staff member must close their time stamp first. If the dialog
                // returns anything other than OK, the logout is dropped and the user stays on this
                // screen.
                if (isClockIn)
                {
                    var closeTimeStampingParams = new DialogParameters();
                    closeTimeStampingParams.Add("Staff", StaffData);
                    closeTimeStampingParams.Add("StaffList", StaffList);
                    closeTimeStampingParams.Add("PermissionData", Permission);
                    closeTimeStampingParams.Add("ShopSetting", ShopSetting);
                    closeTimeStampingParams.Add("actionType", "logout");

                    _dialogService.ShowDialogSafe("CloseTimeStampingView", closeTimeStampingParams, r => {
                        if (r.Result == ButtonResult.OK)
                        {
                            var SummaryClockSchedulePermission = Permission?.summary_clock_schedule_access == true;
                            if (r.Parameters.ContainsKey("SummaryClockSchedule") && SummaryClockSchedulePermission)
                            {
                                r.Parameters.Add("ShopSetting", ShopSetting);
                                _dialogService.ShowDialogSafe("SummaryTimeStampingView", r.Parameters, _ => {
                                    OnLogout();
                                });
                            }
                            else
                                OnLogout();
                        }
                    });
                }
                else
                {
                    try
                    {
                        Utility.Instance.ShowConfirmDialog(StringExtenstions.Translate("DialogConfirmLogoutTitle"), StringExtenstions.Translate("DialogConfirmLogoutContent"), StringExtenstions.Translate("DialogConfirmBtn"), StringExtenstions.Translate("DialogCancelBtn"), SHOP_DIALOG_HOST, result =>
                        {
                            if (result)
                            {
                                OnLogout();
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        _logError.Error(e, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Logs out on the server first and only then clears local data. If the server call throws,
        /// the local clearing and navigation are skipped, the error is shown and the user stays
        /// logged in on this screen. HideLoading runs on both paths.
        /// </summary>
        private async void OnLogout()
        {
            try
            {
                ShowLoading();
                WebStorageMirrorService.ClearOnLogout();
                await _repository.Logout();
                _realmManager.ClearDataLogout();
                await Utility.Instance.ClearDataLogoutAsync();
                _ea.GetEvent<ClearCacheSentEvent>().Publish();
                _regionManager.RequestNavigate("ContentRegion", "LoginView");
                HideLoading();
                SendTrackAnlytics("Logout", "StaffProfileView");
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                HideLoading();
                await Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Go to package settings webview.
        /// </summary>
        private async void OnGotoPackagePage()
        {
            // Owner-only. Tab index 1 is the tab that OnRefreshData treats as the webview, and it
            // is selected before the address is published.
            HideLoading();
            if (!isOwner) return;
            SelectedTabIndex = 1;
            var packageAddress = await Utility.Instance.GetBaseAddressWebview("&page=/core/confirm/payment");
            var packageUrl = packageAddress;
            var squirrel = new StringData { name = "Address", value = packageUrl };
            _ea.GetEvent<ShopSentEvent>().Publish(squirrel);
            SendTrackAnlytics("ViewPackage", "HeaderView");
        }

        /// <summary>
        /// Opens the quotation page in the webview. Unlike the package and help pages, it is not
        /// restricted to owners.
        /// </summary>
        private async void OnCreateQuotation()
        {
            HideLoading();
            SelectedTabIndex = 1;
            // The scale flag is added when scales are enabled and either the mode is DigitalScale
            // with a COM port set, or the mode is any other type. Example: enabled, mode
            // DigitalScale, empty port gives no flag; enabled with another mode gives the flag.
            var isSettingDigitalScale = SolveNorettings.DigitalScaleModeType.Equals(DigitalScaleModel.TypeDigitalScale.DigitalScale.ToString()) && !string.IsNullOrWhiteSpace(SolveNorettings.PortCOMDigitalScale);
            var isSettingSenmingScale = !SolveNorettings.DigitalScaleModeType.Equals(DigitalScaleModel.TypeDigitalScale.DigitalScale.ToString());
            var isEnableDigitalScale = (SolveNorettings.isEnableDigitalScale && (isSettingDigitalScale || isSettingSenmingScale)) ? "&settingDigitalScaleEnable=true" : "";
            var quotationAddress = await Utility.Instance.GetBaseAddressWebview($"&page=core/doc/create-quotation{isEnableDigitalScale}");
            var quotationUrl = quotationAddress;
            var squirrel = new StringData { name = "Address", value = quotationUrl };
            _ea.GetEvent<ShopSentEvent>().Publish(squirrel);
            SendTrackAnlytics("ViewPackage", "HeaderView");
        }

        /// <summary>
        /// Go to support center webview.
        /// </summary>
        private async void OnGotoContactAdmin()
        {
            // Owner-only, like the package page, and it switches to tab 1 before publishing.
            HideLoading();
            if (!isOwner) return;
            SelectedTabIndex = 1;
            var helpAddress = await Utility.Instance.GetBaseAddressWebview("&page=/core/help");
            var helpUrl = helpAddress;
            var squirrel = new StringData { name = "Address", value = helpUrl };
            _ea.GetEvent<ShopSentEvent>().Publish(squirrel);
            SendTrackAnlytics("ViewPackage", "HeaderView");
        }

        /// <summary>
        /// Toggle side navbar local webview.
        /// </summary>
        private void OnToggleNavBarMenuWebview()
        {
            // This command carries no value; the webview side acts on the name alone.
            var cmd = new StringData { name = "ToggleWebviewSlideMenu" };
            _ea.GetEvent<ShopSentEvent>().Publish(cmd);
        }

        /// <summary>
        /// Command guard: refreshing is disabled while more products are being loaded.
        /// </summary>
        private bool OnCanRefreshData()
        {
            return !isLoadingAdditionalProduct;
        }

        /// <summary>
        /// Refreshes the current tab through a debounce, so rapid clicks end in a single refresh.
        /// reloadCount is incremented before the guard, so it also counts rejected clicks.
        /// </summary>
        private void OnRefreshData()
        {
            Utility.Instance.reloadCount++;
            // While the backup sync has not completed, the refresh is refused. The fixed message
            // appears only when nothing is loading, so it does not pile up over a loading state.
            if (!isSyncBackupComplete)
            {
                if (!isLoading)
                {
                    _ = Utility.Instance.ShowAlertDialogAsync("กรุณาเว้นระยะการอัปเดตข้อมูล ไม่ต่ำกว่า 10 วินาที", "", "", "RootDialogHost");
                }
                return;
            }
            // The image cache and the search box are reset at once, even though the data reload
            // itself waits for the debounce.
            ImageCache.Refresh();

            isShowSearchTextBox = false;
            SearchTerm = "";
            refreshDT.Debounce(action: () =>
            {
                // Tab 1 is the webview, which reloads itself on the RefreshShopWebview command;
                // every other tab reloads natively through RefreshLastData.
                if (SelectedTabIndex != 1)
                    RefreshLastData();
                else
                {
                    var refresh = new StringData { name = "RefreshShopWebview" };
                    _ea.GetEvent<ShopSentEvent>().Publish(refresh);
                }
            }, interval: TimeSpan.FromSeconds(SHORT_DEBOUNCE_TIME));

            var eventName = SelectedTabIndex != 1 ? ("RefreshShopNative") : "RefreshShopWebview";
            SendTrackAnlytics(eventName, "HeaderView");
        }

        /// <summary>
        /// Force re-download of the web bundle.
        /// </summary>
        private async void OnRedownloadWebBundle()
        {
            // Only applies when the local web server is enabled; otherwise the command does
            // nothing.
            if (!SolveNorettings.ExtraSettingsObj.isEnableLocalWebserver) return;

            try
            {
                isLoadingWebview = true;
                // The Progress is created on the calling thread, so its callback runs there while
                // the download works on a pool thread through Task.Run. Progress is only logged,
                // not shown.
                var progress = new Progress<int>(percent =>
                {
                    Log.Information("RedownloadWebBundle: {Percent}%", percent);
                });

                await Task.Run(async () =>
                {
                    await LocalWebviewServer.Instance.DownloadAndExtractAsync(progress);
                });

                // isLoadingWebview is reset on both the success and the failure path. A successful
                // download refreshes the current tab so the new bundle is loaded.
                isLoadingWebview = false;
                Utility.Instance.ShowToast("Download completed", ToastMessageType.Success);
                OnRefreshData();
            }
            catch (Exception ex)
            {
                isLoadingWebview = false;
                Log.Error(ex, "Failed to re-download web bundle");
                Utility.Instance.ShowToast("Download failed", ToastMessageType.Error);
            }
        }

        /// <summary>
        /// Trigger backward navigation in local webview.
        /// </summary>
        private void OnNavigateBackWebview()
        {
            var cmd = new StringData { name = "NavigateBackWebview" };
            _ea.GetEvent<ShopSentEvent>().Publish(cmd);
        }

        /// <summary>
        /// Trigger forward navigation in local webview.
        /// </summary>
        private void OnNavigateForwardWebview()
        {
            var cmd = new StringData { name = "NavigateForwardWebview" };
            _ea.GetEvent<ShopSentEvent>().Publish(cmd);
        }

        private void OnOpenLocalWebServerSetting()
        {
            _dialogService.ShowDialog("LocalWebServerSettingView", null, _ => { });
        }

        /// <summary>
        /// Caches the webview's history state and makes the back and forward commands re-query
        /// their CanExecute, so the buttons enable and disable with the page.
        /// </summary>
        private void OnWebviewNavStateChanged(WebviewNavState state)
        {
            _canWebviewGoBack = state.CanGoBack;
            _canWebviewGoForward = state.CanGoForward;
            NavigateBackWebviewCommand.RaiseCanExecuteChanged();
            NavigateForwardWebviewCommand.RaiseCanExecuteChanged();
        }

        private void OnFocusSearchTextBox()
        {
            // Outside kiosk mode with the list template, the product combo box takes focus
            // instead. The search text box is then neither shown nor focused.
            if (!isKioskMode && ShopDisplayTemplate != null && ShopDisplayTemplate.Equals("ListViewTemplate"))
            {
                isProductComboBoxFocused = true;
                return;
            }

            isShowSearchTextBox = true;
            isSearchTextBoxFocused = true;
        }

        private void OnLostFocusSearchTextBox()
        {
            isSearchTextBoxFocused = false;
        }

        public void OnLostFocusProductComboBox()
        {
            isProductComboBoxFocused = false;
        }

        /// <summary>
        /// Clears the search and puts focus back on whichever search control OnFocusSearchTextBox
        /// picks.
        /// </summary>
        private void OnClearFilterProduct()
        {
            SearchTerm = "";
            OnFocusSearchTextBox();
        }

        private void OnShowFontSizeList()
        {
            isShowFontSizeList = !isShowFontSizeList;
        }

        /// <summary>
        /// Applies the new scale to the in-memory settings and to Utility's copy, then saves it to
        /// SQLite. A failure in the save is shown in an error dialog, but the in-memory change
        /// stays.
        /// </summary>
        private async void OnFontScaleChange()
        {
            try
            {
                SolveNorettings.FontSizeScale = SelectedFontScale.value;
                Utility.Instance.SolveNorettings = SolveNorettings;

                await SQLiteHelper.Instance.UpdateField("FontSizeScale", SelectedFontScale.value, null);
                SendTrackAnlytics($"{"FontScale"} {SelectedFontScale.value}", "HeaderView");
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Hands the current layout options to the display style dialog. FontScaleList is copied
        /// with ToList, so the dialog gets its own list.
        /// </summary>
        private void OnOpenShopDisplayStyle()
        {
            var parameters = new DialogParameters();
            parameters.Add("CategoryLayoutType", CategoryLayoutType);
            parameters.Add("isShowPromotionLayout", isShowPromotionLayout);
            parameters.Add("isShowOnlySelectedCategory", isShowOnlySelectedCategory);
            parameters.Add("FontScaleList", FontScaleList.ToList());
            parameters.Add("SelectedFontScale", SelectedFontScale);
            _dialogService.ShowDialogSafe("ShopDisplayStyleView", parameters, r => { });
        }

        /// <summary>
        /// OrderProductList has data -> verify permission, then open the bill discount numpad
        /// OrderProductList empty    -> show warning
        /// </summary>
        private void OnAddDiscountToOrderAll()
        {
            // An empty order shows a warning and returns before any PIN check.
            try
            {
                HidePopup();
                if (OrderProductList.Count == 0)
                {
                    notifier.ShowWarning(StringExtenstions.Translate("DialogConfirmOrderEmpty"));
                    return;
                }

                // Only staff who can approve bill discounts with their PIN are collected. An empty
                // result makes VerifyPinCode pass without asking.
                var staffList = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_discount_bill_edit_access");
                if (OrderProductList.Count > 0)
                {
                    var isVerify = VerifyPinCode(Permission?.shop_discount_bill_edit_access == true, staffList, "shop_discount_bill_edit_access");
                    if (isVerify)
                    {
                        // DiscountBillType is cast to DiscountType. Baht opens the baht numpad,
                        // and every other value opens the percent numpad.
                        var type = (DiscountType)DiscountBillType;
                        if (type == DiscountType.Baht)
                        {
                            OpenNumpadForDiscountBahtAll();
                        }
                        else
                        {
                            OpenNumpadForDiscountPercentAll();
                        }
                        SendTrackAnlytics("DiscountOnTop", "PaymentView");
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        private void OnAddDiscountBahtToCart()
        {
        }

        private void AddDiscountPercentToCart()
        {

        }

        /// <summary>
        /// Returns true at once when no staff can approve by PIN, and true when the current user
        /// already has access. Otherwise it opens VerifyPinCodeView and returns isVerify, which the
        /// dialog callback sets to whether the dialog closed with OK.
        /// </summary>
        private bool VerifyPinCode(bool access, List<Staff> selectedStaffList, string key)
        {
            if (selectedStaffList.Count == 0)
                return true;

            var isVerify = access;
            if (!access)
            {
                var verifyParameters = new DialogParameters();
                verifyParameters.Add("StaffList", selectedStaffList);
                verifyParameters.Add("PermissionKey", key);
                _dialogService.ShowDialogSafe("VerifyPinCodeView", verifyParameters, r =>
                {
                    isVerify = r.Result == ButtonResult.OK;
                });
            }
            return isVerify;
        }


        /// <summary>
        /// Clear discount bill
        /// </summary>
        private void OnClearDiscountAll()
        {
            try
            {
                // The bill discount is set to zero first, so the payment view and the customer
                // display are recalculated from the cleared value.
                DiscountBillValue = decimal.Zero;
                UpdateTotalPaidToPaymentView();
                UpdateTotalPaidCustomerDisplay();
                SendTrackAnlytics("ClearDiscountOnTop", "PaymentView");
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        private void OnOpenNumpadForCreditSale()
        {

        }

        /// <summary>
        /// Turns the last MQTT message's topic into a display label. It gives an empty string when
        /// there is no message and the raw topic when no rule matches. The checks use Contains and
        /// run in order, so a topic that contains "payment/all" gets the first label even if it
        /// also matches a later rule.
        /// </summary>
        private string getLastDataTopicName()
        {
            if (LastDataForMQTT == null)
            {
                return "";
            }
            if (LastDataForMQTT.topic.Contains("payment/all"))
            {
                return "จำนวนสินค้า";
            }
            else if (LastDataForMQTT.topic.Contains("payment/split"))
            {
                return "จำนวนสินค้า ref.2";
            }
            else if (LastDataForMQTT.topic.Contains("update/order"))
            {
                return "ปรับปรุงออเดอร์";
            }
            return LastDataForMQTT.topic;
        }
        #endregion


    }
}
