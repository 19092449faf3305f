/*
 * Holds the navigation, hotkey, popup and printing helpers of the shop tab view model. Prism calls
 * OnNavigatedTo and OnNavigatedFrom: the first reads navigation parameters to pick the tab, the
 * kiosk mode and the web menu, and the second clears order, list and printer-retry state before
 * the view is left. The isLoading flag, set through ShowLoading and HideLoading, makes
 * HotkeysActionAsync ignore keys while a call is running. Order and take-home printing is handed
 * off to the order-list print service without being awaited. Kitchen-display rows are grouped by
 * each display's category set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using solbeto.Constants;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Properties;
using System.Text.Json;
using System.Printing;
using QRCoder;
using Unity;

using System.Threading.Tasks;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Prism.Commands;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, Prism.Regions.INavigationAware, Prism.Regions.IRegionMemberLifetime
    {
        /// <summary>
        /// Builds three point labels from the member's balance, which is the Subtract result of
        /// point_value and pending_point, rounded to 2 places and clamped at 0, and from the change
        /// in NewPointValue. For example, 120.25 and 20 give a balance shown as "100". A positive
        /// change of 12.34 shows as "+12", while a change of zero or less keeps its plain format,
        /// so -3.25 shows as "-3.25". SelectedMember must be set before this is called.
        /// </summary>
        private void SetMemberPointTexts()
        {
            decimal balance = Math.Max(0m, Math.Round(SelectedMember.point_value.Subtract(SelectedMember.pending_point), 2, MidpointRounding.AwayFromZero));
            double change = Math.Round(NewPointValue, 2, MidpointRounding.AwayFromZero);
            string changeText = change > 0 ? $"+{change:N0}" : $"{change}";
            NewPointText = "PointBalance".Translate() + $": {balance:N0} / " +
                           "EarnPoint".Translate() + " : " + changeText;
            PointBalanceText = "PointShort".Translate() + $": {balance:N0}";
            EarnPointText = $"({changeText})";
        }
        /// <summary>
        /// Returns the configured queue barcode prefix. It falls back to "PQ" when the settings
        /// object or its extra settings are null, when the prefix is blank, or when reading them
        /// throws.
        /// </summary>
        private string GetQueueBarcodePrefix()
        {
            try
            {
                if (SolveNorettings != null && SolveNorettings.ExtraSettingsObj != null
                    && !string.IsNullOrWhiteSpace(SolveNorettings.ExtraSettingsObj.queueBarcodePrefix))
                {
                    return SolveNorettings.ExtraSettingsObj.queueBarcodePrefix;
                }
            }
            catch { }
            return "PQ";
        }



        /// <summary>
        /// Drops the repository's memory-cache entries for members, shop order products, categories
        /// and banks.
        /// </summary>
        private void ClearCacheMainService()
        {
            _repository.RemoveMemoryCache("member/all");
            _repository.RemoveMemoryCache("product/order/for/shop");
            _repository.RemoveMemoryCache("category");
            _repository.RemoveMemoryCache("bank");
        }
        
        /// <summary>
        /// Turns a hotkey into the matching shop action. While isLoading is set, every key is
        /// ignored. In kiosk mode only RefreshLastData is acted on and all other keys are dropped.
        /// </summary>
        private async Task HotkeysActionAsync(Hotkeys hotkeys)
        {
            Uri currentUri = _regionManager.Regions["ContentRegion"].NavigationService.Journal.CurrentEntry.Uri;
           
            if (currentUri.Equals("ShopTabsView"))
            {
              
                if (isLoading)
                {
                    return;
                }

                if (isKioskMode)
                {
                   
                    if (hotkeys == Hotkeys.RefreshLastData)
                    {
                        OnRefreshData();
                    }

                    return;
                }
               
                // PauseSale is the only action awaited here. The others are started and this
                // method returns right after them.
                switch(hotkeys)
                {
                    case Hotkeys.Search:
                        OnFocusSearchTextBox();
                        break;
                    case Hotkeys.PinProduct:
                        OnTogglePinProductPopup();
                        break;
                    case Hotkeys.Payment:
                        OnOpenNumpadForSale("");
                        break;
                    case Hotkeys.Member:
                        OnAddMemberToOrder();
                        break;
                    case Hotkeys.ECommerce:
                        OnOpenECommerce();
                        break;
                    // Clearing the whole order needs a PIN check against a staff member who holds
                    // the delete permission. Any exception is logged and not rethrown, so the
                    // hotkey handler keeps running.
                    case Hotkeys.ClearAll:
                        try
                        {
                            var staff = Helper.Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_product_delete_access");
                            if (VerifyPinCode(Permission?.shop_product_delete_access ?? false, staff, "shop_product_delete_all_access"))
                            {
                                OnClearOrderAll("normal");
                            }
                        }
                        catch (Exception e)
                        {
                            _logError.Error(e, e.Message);
                        }
                 
                        break;
                    case Hotkeys.HistoryTransaction:
                        OnShowTransaction();
                        break;
                    case Hotkeys.LockScreen:
                        OnLockScreen();
                        break;
                    case Hotkeys.PauseSale:
                        await OnPauseSaleAsync(null);
                        break;
                    case Hotkeys.CashDrawer:
                        OnOpenCashDrawer();
                        break;
                    case Hotkeys.SellOnCredit:
                        ShowSellOnCredit();
                        break;
                    case Hotkeys.Delivery:
                        OnTransactionShipping();
                        break;
                    case Hotkeys.RefreshLastData:
                        OnRefreshData();
                        break;
                }
            }
        }

        /// <summary>
        /// Clears local and cached login data, publishes the cache-clear event and empties the
        /// order before going to LoginView. The analytics event is sent last.
        /// </summary>
        private async void LogoutForExpiredDate()
        {
            _realmManager.ClearDataLogout();
            await Helper.Utility.Instance.ClearDataLogoutAsync();
            _ea.GetEvent<ClearCacheSentEvent>().Publish();
            OnClearOrderAll("normal");
            _regionManager.RequestNavigate("ContentRegion", "LoginView");
            SendTrackAnlytics("PackageExpiredDate", "HeaderView");
        }
        
        /// <summary>
        /// Closes open popups and then publishes the chosen tab index as a string under the name
        /// "TabIndex". Index 0 is tracked as the native tab and any other index as the web view
        /// tab.
        /// </summary>
        private void OnChangeTabIndex(int index)
        {
            HidePopup();
            HideFooterMenuPopup();

            StringData eventData = new StringData()
            {
                name = "TabIndex",
                value = index.ToString()
            };

            _ea.GetEvent<ShopSentEvent>().Publish(eventData);

            string eventAction = index == 0 ? "ShopNativeTab" : "ShopWebviewTab";
            SendTrackAnlytics(eventAction, "HeaderView");
        }

        private void HideFooterMenuPopup()
        {
            isShowToolsMenu = false;
        }

        /// <summary>
        /// isLoading is the flag HotkeysActionAsync checks, so hotkeys are blocked between
        /// ShowLoading and HideLoading.
        /// </summary>
        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// Wrap a POST call with the payment_request_id retry policy.
        /// Thin wrapper over PaymentRequestIdFlow.
        /// </summary>
        private Task<TResp> RunWithRequestIdAsync<TResp>(
            Func<string, Task<TResp>> send,
            Func<TResp, bool> isOutcomeUnknown,
            Func<TResp, bool> isRequestInProgress,
            Func<TResp, bool> isSuccess,
            Action<TResp, int> setHttpCode,
            Action<TResp, string> setMessage,
            bool cancelSavesOffline = false)
            where TResp : class
        {
            // A new flow is built on every call, so no retry state carries over from one request
            // to the next. ShowLoading and HideLoading are passed in so that the flow can toggle
            // isLoading, and with it hotkey blocking.
            var flow = new PaymentRequestIdFlow(
                _repository, _log,
                showLoading: ShowLoading,
                hideLoading: HideLoading,
                dialogHost: SHOP_DIALOG_HOST,
                cancelSavesOffline: cancelSavesOffline);

            return flow.RunAsync(send, isOutcomeUnknown, isRequestInProgress, isSuccess, setHttpCode, setMessage);
        }

        /// <summary>
        /// Each popup reference may still be null if its view has not assigned it yet, so each one
        /// is checked before it is closed.
        /// </summary>
        private void HidePopup()
        {
            if (StaffDetailPopup != null)
            {
                StaffDetailPopup.IsOpen = false;
            }

            if (BranchDetailPopup != null)
            {
                BranchDetailPopup.IsOpen = false;
            }

            if (NotificationDetailPopup  != null)
            {
                NotificationDetailPopup.IsOpen = false;
            }

            if (DropdownMenuPopup  != null)
            {
                DropdownMenuPopup.IsOpen = false;
            }

            if (NumpadMultipayPopup  != null)
            {
                NumpadMultipayPopup.IsOpen = false;
            }

            if (WeightReceiptPopup  != null)
            {
                WeightReceiptPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Resets the sale screen before it is left. The url is the navigation target, and when it
        /// is LockScreenView the category list is kept so that it is still there after unlocking.
        /// </summary>
        private void ClearDataAllForLeavePage(string url)
        {
          
            PauseSaleCount = 0;
            OnClearOrderAll("normal");
            ProductList.Clear();
            ProductLiteList.Clear();

            if(!url.Equals("LockScreenView"))
            {
                CategoryList.Clear();
            }
         
            SearchTerm = "";
            isShowComment = false;
            ReceiptComment = "";
            note_in_receipt.Clear();
            isWarningExpiredDate = false;
            isShowExpiredBadge = false;
            KioskStatus = "order";
            FromPage = "";

            // Marks the receipt printer, QR e-menu printer and kitchen display status objects
            // inactive where they exist.
            if (Helper.Utility.Instance.StatusPrinterReceipt  != null) 
            {
                Helper.Utility.Instance.StatusPrinterReceipt.active = false;
            }

            if (Helper.Utility.Instance.StatusPrinterQRCodeEMenu != null)
            {
                Helper.Utility.Instance.StatusPrinterQRCodeEMenu.active = false;
            }


            if (Helper.Utility.Instance.StatusKitchenDisplay != null) 
            {
                Helper.Utility.Instance.StatusKitchenDisplay.active = false;
            }

            // The failed-printer list, the retry dialog flag and the pending handler count are
            // reset together under one lock, so that no retry handler can see them half cleared.
            lock (_failedPrintersLock)
            {
                _failedPrinters.Clear();
                _isRetryDialogShowing = false;
                _pendingDialogHandlers = 0;
            }
            HideFooterMenuPopup();
            HidePopup();
        }

        /// <summary>
        /// Searches the visual tree depth first and returns the first descendant of the requested
        /// type. Each child is tested before its own subtree is searched, and null is returned when
        /// nothing matches or obj is null.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj)
            where childItem : DependencyObject
        {
            if (obj == null)
                return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem item)
                {
                    return item;
                }
                else
                {
                    var childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }

        /// <summary>
        /// Waits until the grid is loaded, has a size and items, and its height has held steady.
        /// Returns false on timeout or when the grid is null.
        /// </summary>
        private async Task<bool> WaitForDataGridActualHeight(DataGrid dataGrid, double timeout = 5.0)
        {
            if (dataGrid == null) return false;

            // The stopwatch starts before the Loaded wait, so the time spent waiting for Loaded
            // counts toward the same overall timeout as the height loop.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (!dataGrid.IsLoaded)
            {
                var tcs = new TaskCompletionSource<bool>();
                RoutedEventHandler handler = null;
                handler = (s, e) =>
                {
                    dataGrid.Loaded -= handler;
                    tcs.TrySetResult(true);
                };
                dataGrid.Loaded += handler;
                var task = tcs.Task;
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(timeout));
                var completed = await Task.WhenAny(task, timeoutTask).ConfigureAwait(true);
                if (completed != task) return false;
            }

            double lastHeight = 0;
            int stableCount = 0;
            double maxTimeout = timeout * 1000.0;
            while (sw.ElapsedMilliseconds < maxTimeout)
            {
                // Yields until the dispatcher reaches ContextIdle, so that pending layout work has
                // run before ActualHeight is read.
                await dataGrid.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle).Task.ConfigureAwait(true);

                bool hasSize = dataGrid.ActualHeight > 0 && dataGrid.ActualWidth > 0;
                bool hasItems = dataGrid.Items != null && dataGrid.Items.Count > 0;
                // lastHeight starts at 0, so a grid with a real height fails the first pass. For
                // example, heights of 300, 300 and 300 give counts of 0, 1 and then 2, so the
                // method returns true on the third pass after a final 100 ms delay.
                bool isStable = Math.Abs(dataGrid.ActualHeight - lastHeight) < 1.0;

                if (hasSize && hasItems && isStable)
                {
                    stableCount++;
                    if (stableCount >= 2) 
                    {
                        await Task.Delay(100).ConfigureAwait(true);
                        return true;
                    }
                }
                else
                {
                    stableCount = 0;
                }

                lastHeight = dataGrid.ActualHeight;
                await Task.Delay(50).ConfigureAwait(true);
            }

            return false;
        }


        /// <summary>
        /// Returns access unchanged. When it is false, a fixed no-access alert is shown on the shop
        /// dialog host first.
        /// </summary>
        private bool CheckPermission(bool access)
        {
            if (!access)
            {
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "คุณไม่มีสิทธิ์เข้าถึงข้อมูล", "", SHOP_DIALOG_HOST, null);
                return access;
            }
            else
            {
                return access;
            }
        }

        /// <summary>
        /// Keeps isOnline in step with the network. Going online starts the cash drawer history
        /// sync, and going offline stops the scheduled task.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            isOnline = e.IsAvailable;
            if (isOnline) 
            {
                StartSyncCashDrawerHistory();
            }
            else
            {
                SchedulerService.Instance.StopScheduleTask();
            }
        }

        /// <summary>
        /// Sends an analytics event named after the section, with the action under the
        /// "EventAction" key.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction, string section)
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent(
                $"ShopTabsView {section}",
                new Dictionary<string, string> { { "EventAction", eventAction } }
            );
        }

        private static void SendTrackNavigateAnlytics()
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent(
                $"ShopTabsView",
                new Dictionary<string, string> { { "EventAction", "Navigate" } }
            );
        }

        /// <summary>
        /// Returning true makes Prism reuse this same view model for every navigation to the view,
        /// so OnNavigatedTo must reset state rather than rely on a fresh instance.
        /// </summary>
        public bool IsNavigationTarget(Prism.Regions.NavigationContext navigationContext)
        {
            Serilog.Log.Information("ShopTabsViewModel.IsNavigationTarget: returning true");
            return true;
        }

        public void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Serilog.Log.Information($"{System.Reflection.MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");

            Serilog.Log.Information("ShopTabsViewModel.OnNavigatedTo: start");
            isPortraitDisplay = Helper.Utility.Instance.isPortraitDisplay();
            _technicalPrinterConfiguration = Helper.Utility.Instance.GetPrinterTechnicalConfiguration();
            hiddenReceiptContentListView = _technicalPrinterConfiguration.hideReceiptView;
            _lastSelectedCategoryId = "";
            StartWebServer();
            InitializeLanguageOptions();

            // fromPage is stored as given. A value that is not a string becomes null.
            if (navigationContext.Parameters.ContainsKey("fromPage"))
            {
                FromPage = navigationContext.Parameters["fromPage"] as string;
            }

            // When a kiosk flag is passed, the kiosk sale-ready status always starts as not ready.
            if (navigationContext.Parameters.ContainsKey("isKioskMode"))
            {
                UpdateKioskMode((bool)navigationContext.Parameters["isKioskMode"]);
                UpdateSaleReadyForKioskStatus(false);
            }

            ScrollProductListViewToTop();

         
            // InitInstance runs only when the parameter is present and false. A true value means
            // the data is already loaded, and when the parameter is absent nothing happens.
            if (navigationContext.Parameters.ContainsKey("InitInstance"))
            {
                isInitialData = (bool)navigationContext.Parameters["InitInstance"];
                if (!isInitialData)
                {
                    Serilog.Log.Information("ShopTabsViewModel.OnNavigatedTo: InitInstance start");
                    var initSw = System.Diagnostics.Stopwatch.StartNew();
                    InitInstance();
                    Serilog.Log.Information("ShopTabsViewModel.OnNavigatedTo: InitInstance done in {Ms} ms", initSw.ElapsedMilliseconds);
                }
                else
                {
                    Serilog.Log.Information("ShopTabsViewModel.OnNavigatedTo: InitInstance skipped (already initialized)");
                }
            }

            // "NativeShopPage" opens shop mode on the given tab, or tab 0 by default, and resets
            // the web view to the dashboard path. Any other page opens the web view tab with shop
            // mode off.
            if (navigationContext.Parameters.ContainsKey("InitialPage"))
            {
                Initialpage = navigationContext.Parameters["InitialPage"] as string;
               
                if(Initialpage.Equals("NativeShopPage"))
                {
                    isShopMode = true;
                    // Set SelectedTabIndex BEFORE the AI camera decision, so the
                    // AI popup only appears when the user is actually on NativeShopPage.
                    if (navigationContext.Parameters.ContainsKey("SelectedTabIndex")) 
                    {
                        SetTabIndex((int)navigationContext.Parameters["SelectedTabIndex"]);
                    }
                    else
                    {
                        SetTabIndex(0);
                    }

                    TitleMenuWebView = "";
                    MenuPath = "core/dashboard";

                    try
                    {
                        // A failure while deciding on the AI camera suggestion is logged only, so
                        // the rest of the navigation still completes.
                        InitializeAICameraSuggestion();
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Failed to evaluate AI camera auto-start setting");
                    }
                }
                else
                {
                    SetTabIndex(1);
                    isShopMode = false;

                    // Only four menu paths set a title. For any other path, TitleMenuWebView keeps
                    // its earlier value, but the path is still published as an "OpenMenu" event.
                    if (navigationContext.Parameters.ContainsKey("menuPath")) 
                    {
              
                        MenuPath = navigationContext.Parameters["menuPath"] as string;
                        if (MenuPath.Equals("core/stock")) 
                        {
                            TitleMenuWebView = "สต็อกสินค้า";
                        }else if(MenuPath.Equals("core/dashboard"))
                        {
                            TitleMenuWebView = "แดชบอร์ด";
                        }
                        else if (MenuPath.Equals("core/setting/general/ecommerce"))
                        {
                            TitleMenuWebView = "อีคอมเมิร์ซ";
                        }
                        else if (MenuPath.Equals("core/stock/purchaseorder/shop"))
                        {
                            TitleMenuWebView = "รับซื้อ";
                        }

                        StringData eventData = new StringData() 
                        {
                            name = "OpenMenu",
                            value = MenuPath
                        };
                        _ea.GetEvent<ShopSentEvent>().Publish(eventData);
                    }
                }

            }

            // The staff member passed back from the lock screen becomes the acting staff.
            if (navigationContext.Parameters.ContainsKey("UnlockedStaff"))
            {
                SelectedActualStaff = navigationContext.Parameters["UnlockedStaff"] as Staff;
            }

            ClearCategoryStack();

            sw.Stop();
            Serilog.Log.Information("ShopTabsViewModel.OnNavigatedTo: finished in {Ms} ms", sw.ElapsedMilliseconds);
        }
        private void SetTabIndex(int index)
        {
            // For index 0 (GridView), always set immediately
            // For index 1 (WebView), delay if CCTV is enabled
            if (index == 0)
            {
                SelectedTabIndex = 0;
                return;
            }

            // Only delay when switching to WebView (index 1) and CCTV is enabled
            if (CCTVSetting != null && CCTVSetting.showLiveCamera)
            {
                // First show GridView to ensure it's visible
                SelectedTabIndex = 0;
                // Then switch to WebView after a small delay to prevent white flash
                DelayToSwitchTab(index, 200);
            }
            else
            {
                SelectedTabIndex = index;
            }
        }

        /// <summary>
        /// Sets SelectedTabIndex after the given number of milliseconds. It runs as async void, so
        /// callers do not wait for it and cannot cancel it.
        /// </summary>
        public async void DelayToSwitchTab(int index, int delay)
        {
            await Task.Delay(delay);
            SelectedTabIndex = index;
        }

        /// <summary>
        /// Cleanup runs in this order: the e-commerce sound player is closed, sale data is cleared
        /// for the target URI, the tab goes back to 0, printer settings are reread, the AI camera
        /// suggestion is closed, and the web API is stopped if it is running.
        /// </summary>
        public void OnNavigatedFrom(Prism.Regions.NavigationContext navigationContext)
        {
            Serilog.Log.Information("ShopTabsViewModel.OnNavigatedFrom: leaving for {Uri}", navigationContext.Uri);
   
            CloseEcommerceSoundPlayer();
            ClearDataAllForLeavePage(navigationContext.Uri.OriginalString);

            SelectedTabIndex = 0;

            _technicalPrinterConfiguration = Helper.Utility.Instance.GetPrinterTechnicalConfiguration();
            hiddenReceiptContentListView = _technicalPrinterConfiguration.hideReceiptView;
            CloseAICameraSuggestion();
            if (isWebAPIStarted())
            {
                StopWebAPI();
            }
        }

        /// <summary>
        /// Add print order to queue printer list - Async version for fast response
        /// Thin adapter: delegates to OrderListPrintService which owns the full auto-retry logic.
        /// </summary>
        private void AddQueuePrinterList(
            PauseSale pauseSale,
            List<Product> printOrderList,
            string clientId = "",
            PrintPauseSaleType _printType = PrintPauseSaleType.Kitchen,
            bool _isShowPriceProduct = false,
            bool _isShowPricePerUnit = false,
            bool _isShowDiscountPerUnit = false,
            BitmapImage _qrCodePromtPayImage = null,
            // No queue-printer check is made here: every job is handed to the print service.
            bool isCheckQueuePrinter = false)
        {
            // An empty or null product list sends no print job.
            if (printOrderList == null || printOrderList.Count == 0)
            {
                return;
            }
            // table_no -1 and an empty name stand for a missing pause sale in the log line. Items
            // are logged as name x stock.
            int queueTableNo = pauseSale?.table_no ?? -1;
            string queueOrderName = pauseSale?.name ?? string.Empty;
            string queueOrderItems = string.Join(", ", printOrderList.Select(order => $"{order.name}x{order.stock}"));
            _log.Information($"AddQueuePrinterList → service: table_no:{queueTableNo}|{queueOrderName}, items: {queueOrderItems}, type: {_printType}\n");

            // Prepare shared logger for per-product-job logging
            string orderLabel = pauseSale != null && !string.IsNullOrWhiteSpace(pauseSale.name) ? $"#{pauseSale.name}" : "-";
            // The job logger is labelled "#" plus the order name, or "-" when there is no name.
            var logger = new PrintJobLogger(orderLabel, "OrderList");
            logger.SetPrintType(_printType.ToString());
            logger.SetTransactionInfo(printOrderList.Count, pauseSale?.total ?? 0);
            logger.SetProductSummary(OrderListPrintService.BuildProductSummary(printOrderList));
            logger.SetStaffName(OrderListPrintService.BuildStaffNameFromPauseSale(pauseSale));

            // The bill discount is shown only for Cashier prints, and the PromptPay QR code is
            // shown only when an image was passed.
            var request = new OrderListPrintRequest
            {
                PauseSale = pauseSale,
                ProductList = printOrderList,
                PrintType = _printType,
                isShowPriceProduct = _isShowPriceProduct,
                isShowPricePerUnit = _isShowPricePerUnit,
                isShowDiscountPerUnit = _isShowDiscountPerUnit,
                isShowBillDiscount = _printType == PrintPauseSaleType.Cashier,
                isShowQRCodePromtPay = _qrCodePromtPayImage != null,
                QRCodePromtPayImage = _qrCodePromtPayImage,
                hideZeroPriceOrders = false,
                isForcePrint = false,
                Logger = logger
            };

            // The print task is not awaited, so this method returns at once. Faults are only
            // logged by the continuation, which runs on the thread pool.
            var serviceTask = GetOrderListPrintService().PrintOrderListWithSplitStrategyAsync(
                request,
                PrinterList,
                ShopSetting,
                SolveNorettings,
                BuildRawSummaryReceipt(),
                TemplatePauseSale,
                Helper.Utility.Instance.BankAccountDefault);

            serviceTask.ContinueWith(t =>
            {
                if (t.IsFaulted && t.Exception != null)
                {
                    _logError.Error(t.Exception.GetBaseException(), "AddQueuePrinterList → service failed");
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Add print takehome order to queue printer list.
        /// Thin adapter: delegates to OrderListPrintService which owns the full auto-retry logic.
        /// </summary>
        private void AddQueueTakeHomePrinterList(
            PauseSale pauseSale,
            List<Product> printOrderList)
        {
            // Take-home printing sends nothing for an empty or null list.
            if (printOrderList == null || printOrderList.Count == 0)
            {
                return;
            }
            string orderLabel = pauseSale != null && !string.IsNullOrWhiteSpace(pauseSale.name) ? $"#{pauseSale.name}" : "-";
            var logger = new PrintJobLogger(orderLabel, "OrderList");
            logger.SetPrintType(PrintPauseSaleType.TakeHome.ToString());
            logger.SetTransactionInfo(printOrderList.Count, pauseSale?.total ?? 0);
            logger.SetProductSummary(OrderListPrintService.BuildProductSummary(printOrderList));
            logger.SetStaffName(OrderListPrintService.BuildStaffNameFromPauseSale(pauseSale));

            // Take-home prints always hide every price, discount and QR section.
            var request = new OrderListPrintRequest
            {
                PauseSale = pauseSale,
                ProductList = printOrderList,
                PrintType = PrintPauseSaleType.TakeHome,
                isShowPriceProduct = false,
                isShowPricePerUnit = false,
                isShowDiscountPerUnit = false,
                isShowBillDiscount = false,
                isShowQRCodePromtPay = false,
                hideZeroPriceOrders = false,
                isForcePrint = false,
                Logger = logger
            };

            // The task is fire and forget, as in AddQueuePrinterList, and failures are only
            // logged.
            var serviceTask = GetOrderListPrintService().PrintOrderListWithSplitStrategyAsync(
                request,
                PrinterList,
                ShopSetting,
                SolveNorettings,
                BuildRawSummaryReceipt(),
                TemplatePauseSale,
                Helper.Utility.Instance.BankAccountDefault);

            serviceTask.ContinueWith(t =>
            {
                if (t.IsFaulted && t.Exception != null)
                {
                    _logError.Error(t.Exception.GetBaseException(), "AddQueueTakeHomePrinterList → service failed");
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Maps each display's category ids, joined with " ,", to a new GUID. Displays with the
        /// same ids in the same order share one key. For example, displays with categories [a,b],
        /// [a,b] and [c] give two entries, "a ,b" and "c". A new GUID is made on every call.
        /// </summary>
        private Dictionary<string, string> GetOrderTableIdDict()
        {
            Dictionary<string, string> kitchenDislayGroupingItemDict = new Dictionary<string, string>();
            for (int j = 0; j < this.KitchenDisplayList.Count; j++)
            {
                KitchenDisplayData kitchenDisplayData = this.KitchenDisplayList[j];
                List<string> catgoryIdList = kitchenDisplayData.SpecificPrintingCatelgoies.Select(item => item._id).ToList();
                var concatId = string.Join(" ,", catgoryIdList);
                if (!kitchenDislayGroupingItemDict.ContainsKey(concatId))
                {
                    kitchenDislayGroupingItemDict.Add(concatId, Guid.NewGuid().ToString());
                }
            }
            return kitchenDislayGroupingItemDict;
        }

        private void HandleKitchenDisplayOrderTables(PauseSale pauseSale, List<Product> orderProductList, bool isSentEvent = true, bool isAppendParentQueue = false, int parentTableNo = -1, string queue = "", bool reset = false)
        {
            // The dictionary is built from the same KitchenDisplayList in the same way as the loop
            // below, so every concatId lookup finds its entry.
            Dictionary<string, string> kitchenDislayGroupingItemDict = GetOrderTableIdDict();

            for (int j = 0; j < this.KitchenDisplayList.Count; j++)
            {
                KitchenDisplayData kitchenDisplayData = this.KitchenDisplayList[j];
                List<string> catgoryIdList = kitchenDisplayData.SpecificPrintingCatelgoies.Select(item => item._id).ToList();
                var concatId = string.Join(" ,", catgoryIdList);

                // reset: this sale's earlier rows are dropped, so the rows below replace them. A
                // sale without an id (one made from a receipt) has no earlier rows to find.
                if (reset && !string.IsNullOrWhiteSpace(pauseSale._id))
                {
                    kitchenDisplayData.KitchenDisplayOrderTables.RemoveAll(orderTable => orderTable.table_id == pauseSale._id);
                }

                // Each display receives only the products in its own categories, and a display
                // with no matching products gets nothing published.
                List<Product> orderList = solbeto.Helper.ShopHelper.Instance.GetCategorizedOrders(orderProductList, kitchenDisplayData.SpecificPrintingCatelgoies);
                if (orderList.Count > 0)
                {
                    PublishKitchenDisplayOrderTables(kitchenDislayGroupingItemDict[concatId], pauseSale, orderList, kitchenDisplayData.ShowId, isSentEvent, isAppendParentQueue, parentTableNo,queue);
                }
            }
        }

        /// <summary>
        /// Gives each order table on every kitchen display the name of its pause-sale group. The
        /// groups' table number lists must be filled first, because the second pass searches them.
        /// </summary>
        private void HandleMappingGroupName(List<PauseSaleGroup> groups, List<PauseSale> titleTableList, List<KitchenDisplayData> kitchenDisplayList)
        {
            groups.ForEach(group =>
            {
                group.tableNoList = titleTableList.Where(item => item.group != null && item.group._id.Equals(group._id)).Select(item => item.table_no).ToList();
            });

            kitchenDisplayList.ForEach(display =>
            {
                display.KitchenDisplayOrderTables.ForEach(orderTable =>
                {
                    // The first group whose table list holds the row's table_no wins. When no
                    // group matches, group_name is left as it was.
                    var foundGroup = groups.Where(item => item.tableNoList.Any(tableNo => tableNo == orderTable.table_no)).FirstOrDefault();
                    if (foundGroup != null)
                    {
                        orderTable.group_name = foundGroup.name;
                    }
                });
            });
        }

    }
}
