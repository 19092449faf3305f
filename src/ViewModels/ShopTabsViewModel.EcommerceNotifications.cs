/*
 * Keeps the shop tab's side state in step with kitchen displays, the server and local stores. On a
 * cancel or delete, it reconciles kitchen display order lines in one SQLite transaction. It also
 * runs a scheduled upload of cash drawer history, refreshes members in the background and reloads
 * products before handling a scanned barcode. It keeps the ecommerce pending-order badge current,
 * using a set of seen order ids to detect new orders, and queues a new-order sound on one shared
 * MediaPlayer. Finally, it shows the over-data-size warning and records version upgrades.
 */
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Realms;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Kitchen Display
        /// <summary>
        /// Every database change below shares the single transaction `trans`, which is committed
        /// only after all kitchen displays have been processed. On any exception the whole batch is
        /// rolled back, logged and shown in a dialog. In-memory lists that were already edited stay
        /// edited after a rollback. Because the method is async void, callers cannot await it, so
        /// all failures are handled inside.
        /// </summary>
        private async void HandleKitchenDisplayCancelItems(KitchenPauseSale kitchenPauseSale, List<Product> removeOrders)
        {
            IDbTransaction trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                for (int k = 0; k < KitchenDisplayList.Count(); k++)
                {
                    KitchenDisplayData kitchenDisplay = KitchenDisplayList[k];
                    // `stock` is the quantity still left to cancel for the current product.
                    double stock = 0;
                    for (int i = 0; i < removeOrders.Count; i++)
                    {
                        Product order = removeOrders[i];
                        // A Delete removes matching lines from the one order table whose id equals
                        // the pause sale's `_id`. Any other action instead consumes the product's
                        // `stock` as a cancel quantity across that sale's tables.
                        if (kitchenPauseSale.action.Equals(ActionKitchenType.Delete.Value))
                        {
                            int index = kitchenDisplay.KitchenDisplayOrderTables.FindIndex(orderTable => orderTable.id.Equals(kitchenPauseSale._id));
                            if (index > -1)
                            {
                                var orderTable = kitchenDisplay.KitchenDisplayOrderTables[index];
                                // A line matches by its `id` against `order_id` when the product
                                // has no topping code. Otherwise it matches by `toppingCode`
                                // against `topping_code`.
                                int indexOrderLine = orderTable.order_lines.FindIndex(orderLine => string.IsNullOrWhiteSpace(order.topping_code) ? orderLine.id.Equals(order.order_id) : orderLine.toppingCode.Equals(order.topping_code));
                                if (indexOrderLine > -1)
                                {
                                    string orderLineId = orderTable.order_lines[indexOrderLine].orderLineId;
                                    // The database delete runs before `RemoveAt`, so if it throws,
                                    // this line is still in the list when the catch rolls back.
                                    await SQLiteHelper.Instance.DeleteOrderLineByOrderLineIds(new List<string>() { orderLineId }, trans);
                                    orderTable.order_lines.RemoveAt(indexOrderLine);
                                }
                            }
                        }
                        else
                        {
                            // `stock` is reset from the product for each display, so every kitchen
                            // display receives the full quantity independently.
                            stock = order.stock;

                            if (stock > 0)
                            {
                                int lastIndex;
                                // Only order tables whose `table_id` is the current pause sale's
                                // `_id` are candidates. They are walked from the last one in the
                                // list back to the first.
                                List<KitchenDisplayOrderTable> kitchenOrderTables = kitchenDisplay.KitchenDisplayOrderTables.FindAll(orderTable => orderTable.table_id.Equals(kitchenPauseSale.currentPauseSale._id));
                                lastIndex = kitchenOrderTables.Count - 1;
                                for (int j = lastIndex; j >= 0; j--)
                                {
                                    var kitchenOrderTable = kitchenOrderTables[j];
                                    // Once the quantity is used up, the remaining tables are
                                    // skipped without any change.
                                    if (stock != 0)
                                    {
                                        int index = kitchenOrderTable.order_lines.FindIndex(orderLine => string.IsNullOrWhiteSpace(order.topping_code) ? orderLine.id.Equals(order.order_id) : orderLine.toppingCode.Equals(order.topping_code));
                                        if (index > -1)
                                        {
                                            var orderLine = kitchenOrderTable.order_lines[index];
                                            // Example: with stock 3 and a line of unit 2, the line
                                            // is marked Cancel and stock drops to 1. On the next
                                            // table, a line of unit 2 fails this test, so its unit
                                            // becomes 1 and stock becomes 0.
                                            if (stock - orderLine.unit >= 0)
                                            {
                                                if (kitchenPauseSale.action.Equals(ActionKitchenType.Delete.Value))
                                                {
                                                    string orderLineId = kitchenOrderTable.order_lines[index].orderLineId;
                                                    await SQLiteHelper.Instance.DeleteOrderLineByOrderLineIds(new List<string>() { orderLineId }, trans);
                                                    kitchenOrderTable.order_lines.RemoveAt(index);
                                                }
                                                else
                                                {
                                                    string status = orderLine.alert.Find(alertStatus => alertStatus.Equals(ActionKitchenType.Cancel.Value));
                                                    // A line that already carries Cancel is left alone
                                                    // and does not use up any stock.
                                                    if (status == null)
                                                    {
                                                        stock = stock.Subtract(orderLine.unit).ToDouble();
                                                        // The alert list is replaced by a single Cancel
                                                        // entry. It is then persisted as OrderAlert rows
                                                        // whose `alertId` is the line's `orderLineId`.
                                                        orderLine.alert.Clear();
                                                        orderLine.alert.Add(ActionKitchenType.Cancel.Value);
                                                        List<OrderAlert> lstalert = orderLine.alert.Select(item => new OrderAlert()
                                                        {
                                                            alertId = orderLine.orderLineId,
                                                            name = item
                                                        }).ToList();
                                                        await SQLiteHelper.Instance.UpdateOrderAlertList(new List<string>() { orderLine.orderLineId }, lstalert, trans);
                                                    }

                                                }
                                            }
                                            else
                                            {
                                                // The cancel is partial here: the line keeps `unit -
                                                // stock` units, and all of the remaining stock is
                                                // consumed.
                                                orderLine.unit = orderLine.unit.Subtract(stock).ToDouble();
                                                stock = 0;
                                                await SQLiteHelper.Instance.UpdateOrderLine(orderLine, trans);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }

                    // This runs once per display, after every product is handled. A Delete drops
                    // the order table from the database and the list once its last line is gone.
                    if (kitchenPauseSale.action.Equals(ActionKitchenType.Delete.Value))
                    {
                        int orderTableIndex = kitchenDisplay.KitchenDisplayOrderTables.FindIndex(orderTable => orderTable.id.Equals(kitchenPauseSale._id));
                        if (orderTableIndex > -1)
                        {
                            var orderTable = kitchenDisplay.KitchenDisplayOrderTables[orderTableIndex];
                            if (orderTable.order_lines.Count == 0)
                            {
                                await SQLiteHelper.Instance.DeleteKitchenDisplayOrderTableByIds(new List<OrderLinesQuery>()
                                {
                                    new OrderLinesQuery()
                                    {
                                        orderTableId = orderTable.id,
                                        kitchenId = orderTable.kitchenId,
                                    }
                                }, trans);
                                kitchenDisplay.KitchenDisplayOrderTables.RemoveAt(orderTableIndex);
                            }
                        }
                    }
                    else
                    {
                        List<KitchenDisplayOrderTable> kitchenOrderTables2 = kitchenDisplay.KitchenDisplayOrderTables;
                        for (int i = 0; i < kitchenOrderTables2.Count; i++)
                        {
                            var orderTable = kitchenOrderTables2[i];

                            int orderTablelines = orderTable.order_lines.Count;
                            // An order table whose lines all carry Cancel is itself marked Cancel
                            // once. Since 0 equals 0, a table with no lines also qualifies.
                            int countCanceled = orderTable.order_lines.FindAll(order => order.alert.Contains(ActionKitchenType.Cancel.Value)).Count;
                            string status = orderTable.alert.Find(alertStatus => alertStatus.Equals(ActionKitchenType.Cancel.Value));
                            if (orderTablelines == countCanceled && status == null)
                            {
                                orderTable.alert.Clear();
                                orderTable.alert.Add(ActionKitchenType.Cancel.Value);
                                List<OrderAlert> lstalert = orderTable.alert.Select(item => new OrderAlert()
                                {
                                    alertId = orderTable.id,
                                    name = item
                                }).ToList();
                                await SQLiteHelper.Instance.UpdateOrderAlertList(new List<string>() { orderTable.id }, lstalert, trans);
                            }
                        }
                    }
                }
                // The commit happens only here, so no change from any display persists unless all
                // of them succeed.
                trans.Commit();
            }
            catch (Exception ex)
            {
                // `TryRollback` takes the error logger, and the exception is still logged and
                // shown afterwards.
                trans.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
                _ = Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", ShopTabsViewModel.SHOP_DIALOG_HOST, null);
            }


        }
        #endregion Kitchen Display


        #region Sync data background
        private void StartSyncCashDrawerHistory()
        {
            // Any task already running on the shared `SchedulerService` is stopped before a new
            // one is scheduled, so repeated calls replace the task instead of adding another. The
            // period of 1 is read in whatever unit `ScheduleTask` uses.
            SchedulerService.Instance.StopScheduleTask();
            int periodTimeToRemove = 1;
            SchedulerService.Instance.ScheduleTask(periodTimeToRemove, async () =>
            {
                try
                {
                    List<CashDrawerHistory> cashDrawerHistoryList = _realmManager.GetCashDrawerHistoryAll();
                    // Nothing is sent when Realm holds no history.
                    if (cashDrawerHistoryList.Count > 0)
                    {
                        InfoResponseList<CashDrawerHistoryForServer> response = await _repository.SendCashDrawerHistoriesAsync(cashDrawerHistoryList);
                        // Local history is removed only when the server reports `success == 1`. On
                        // any other result or an exception the records stay, and the next tick
                        // sends them again.
                        if (response.success == 1)
                        {
                            _realmManager.RemoveCashDrawerHistoryAll();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged, so one failed tick does not stop later ones.
                    _logError.Error(ex, ex.Message);
                }
            });
        }
        #endregion

        #region UpdateMemberData
        private void UpdateMemberData()
        {
            // The Realm read runs on a thread-pool thread, and `MemberList` is assigned from that
            // thread. A null result leaves the current list unchanged.
            Task.Run(() =>
            {
                List<Member> memberList = _realmManager.GetMemberAll();
                if (memberList != null)
                {
                    MemberList = new List<Member>(memberList);
                }
            });
        }
        #endregion

        #region Notification Inbox Badge
        private string GetCacheKey()
        {
            // The key joins ClientID and DBName, so each client and database pair gets its own
            // notification-inbox key.
            return $"{SolveNorettings.ClientID}_{SolveNorettings.DBName}_NOTIFICATION-INBOX";
        }

        private async Task LoadNotificationEcommerceAsync()
        {
            try
            {
                // When ecommerce is off, the badge is zeroed and the baseline is dropped. When it
                // is turned back on, the first load only seeds the set and does not play a sound.
                if (!ShopSetting.enable_ecommerce)
                {
                    _seenEcommerceOrderIds.Clear();
                    _hasEcommerceOrderBaseline = false;
                    EcommerceCount = 0;
                    return;
                }

                // Builds the bounds of the current local day: midnight for the start and 23:59:59
                // for the end. Both are formatted with en-US culture for the query.
                DateTime start_date = DateTime.Now;
                string dateFormat = start_date.ToString("yyyy-MM-dd");
                start_date = DateTime.Parse(dateFormat);
                start_date = start_date.AddHours(0);
                start_date = start_date.AddMinutes(0);
                start_date = start_date.AddSeconds(0);
                string startDate = start_date.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new System.Globalization.CultureInfo("en-US"));

                DateTime end_date = DateTime.Parse(dateFormat);
                end_date = end_date.AddHours(23);
                end_date = end_date.AddMinutes(59);
                end_date = end_date.AddSeconds(59);
                string endDate = end_date.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new System.Globalization.CultureInfo("en-US"));

                // Only the first page of up to 99 pending carts from today is requested, newest
                // first. The badge count is therefore the size of that single page.
                var shoppingCartPagination = new QueryShoppingCartPagination()
                {
                    status = "pending",
                    page = 1,
                    limit = 99,
                    term = "",
                    start_date = startDate,
                    end_date = endDate,
                    sort_key = "timestamp",
                    sort_state = "descending"
                };

                InfoResponseList<ShoppingCart> response = await _repository.LoadShoppingCartWithPaginationAsync(shoppingCartPagination);
                // The result is applied on the UI thread. That thread also owns the seen-id set,
                // the bound `EcommerceCount` and the MediaPlayer. If `response.data` is null, the
                // exception reaches the outer catch.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    int count = response.data.Count;
                    List<string> orderIds = response.data
                        .Where(cart => cart != null && !string.IsNullOrEmpty(cart._id))
                        .Select(cart => cart._id)
                        .ToList();

                    // A change of ClientID or DBName resets the seen set. The first load for a
                    // different shop or database then counts as a baseline, not as new orders.
                    string baselineKey = $"{SolveNorettings?.ClientID}_{SolveNorettings?.DBName}";
                    if (baselineKey != _ecommerceBaselineKey)
                    {
                        _seenEcommerceOrderIds.Clear();
                        _hasEcommerceOrderBaseline = false;
                        _ecommerceBaselineKey = baselineKey;
                    }

                    // The first load after a reset has no baseline, so it only records ids.
                    // Example: with A and B already seen and a response of B and C, C is unseen,
                    // so a sound is queued and the set becomes A, B and C.
                    bool hasNewOrder = _hasEcommerceOrderBaseline && orderIds.Any(id => !_seenEcommerceOrderIds.Contains(id));
                    foreach (string orderId in orderIds)
                    {
                        _seenEcommerceOrderIds.Add(orderId);
                    }
                    _hasEcommerceOrderBaseline = true;

                    // Past 5000 ids, the set is trimmed to the ids in this response. An id dropped
                    // this way that later reappears counts as new again.
                    if (_seenEcommerceOrderIds.Count > 5000)
                    {
                        _seenEcommerceOrderIds.IntersectWith(orderIds);
                    }

                    EcommerceCount = count;

                    if (hasNewOrder)
                    {
                        // The sound plays by default when `SolveNorettings` is null.
                        if (Helper.Utility.Instance.SolveNorettings?.ExtraSettingsSnapshot.isEnableEcommerceNewOrderSound ?? true)
                        {
                            try
                            {
                                PlayEcommerceNewOrderSound();
                            }
                            catch (Exception soundEx)
                            {
                                _logError.Error(soundEx, "Could not queue ecommerce new order sound");
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // A failed load zeroes the badge but keeps the seen set and baseline, so the next
                // successful load still compares against them.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    EcommerceCount = 0;
                });
                _logError.Error(ex, ex.Message);
            }
        }

        private void PlayEcommerceNewOrderSound()
        {
            // A language of "th" in any case selects the Thai clip, and every other language gets
            // the English one. The file is looked up under Audios in the application base
            // directory.
            string fileName = string.Equals(CurrentLanguage, "th", StringComparison.OrdinalIgnoreCase) ? "ecommerce-new-order-th.mp3" : "ecommerce-new-order-en.mp3";
            _pendingEcommerceSounds.Enqueue(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audios", fileName));
            PlayNextEcommerceSound();
        }

        /// <summary>
        /// Sounds play one at a time. While one is playing, new paths only wait in the queue, and
        /// `FinishEcommerceSound` resumes the queue when playback ends or fails.
        /// </summary>
        private void PlayNextEcommerceSound()
        {
            if (_isEcommerceSoundPlaying)
            {
                return;
            }

            while (_pendingEcommerceSounds.Count > 0)
            {
                string filePath = _pendingEcommerceSounds.Dequeue();
                // Missing files are logged and skipped, so the loop goes on to the next queued
                // path.
                if (!File.Exists(filePath))
                {
                    _logError.Warning("Ecommerce new order sound is missing: {FilePath}", filePath);
                    continue;
                }

                try
                {
                    // The player is created once and reused. Its ended and failed handlers are
                    // attached only at creation, so they are never attached twice.
                    if (_ecommerceSoundPlayer == null)
                    {
                        _ecommerceSoundPlayer = new MediaPlayer();
                        _ecommerceSoundPlayer.MediaEnded += EcommerceSoundPlayer_MediaEnded;
                        _ecommerceSoundPlayer.MediaFailed += EcommerceSoundPlayer_MediaFailed;
                    }
                    _ecommerceSoundPlayer.Open(new Uri(filePath));
                    _ecommerceSoundPlayer.Play();
                    // The flag is set only after `Play` returns, and the method stops here until a
                    // media event arrives.
                    _isEcommerceSoundPlaying = true;
                    return;
                }
                catch (Exception ex)
                {
                    // If opening or playing throws, the player is closed and the loop tries the
                    // next queued file.
                    _logError.Error(ex, "Could not play ecommerce new order sound: {FilePath}", filePath);
                    try
                    {
                        _ecommerceSoundPlayer?.Close();
                    }
                    catch (Exception closeEx)
                    {
                        _logError.Error(closeEx, "Could not close ecommerce sound player");
                    }
                }
            }
        }

        private void EcommerceSoundPlayer_MediaEnded(object sender, EventArgs e)
        {
            // A clip that finishes normally frees the player for the next queued sound.
            FinishEcommerceSound();
        }

        private void EcommerceSoundPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {
            // A playback failure is logged and then handled like a normal end, so one bad file
            // does not stall the queue.
            _logError.Error(e.ErrorException, "Ecommerce new order sound playback failed");
            FinishEcommerceSound();
        }

        private void FinishEcommerceSound()
        {
            try
            {
                // The flag is cleared even when closing throws. Otherwise `PlayNextEcommerceSound`
                // would return early forever.
                _ecommerceSoundPlayer?.Close();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, "Could not close ecommerce sound player");
            }
            _isEcommerceSoundPlaying = false;
            PlayNextEcommerceSound();
        }

        private void CloseEcommerceSoundPlayer()
        {
            // Queued sounds are discarded and the playing flag is reset, even when no player
            // exists.
            _pendingEcommerceSounds.Clear();
            _isEcommerceSoundPlaying = false;
            if (_ecommerceSoundPlayer == null)
            {
                return;
            }

            // The handlers are detached first, so no later event from this player calls back into
            // `FinishEcommerceSound`. Setting the field to null makes the next sound create a
            // fresh player.
            _ecommerceSoundPlayer.MediaEnded -= EcommerceSoundPlayer_MediaEnded;
            _ecommerceSoundPlayer.MediaFailed -= EcommerceSoundPlayer_MediaFailed;
            try
            {
                _ecommerceSoundPlayer.Close();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, "Could not close ecommerce sound player");
            }
            _ecommerceSoundPlayer = null;
        }

        private async Task HandleLoadNewProducts(string term)
        {
            try
            {
                // Products are always fetched from the server with an empty term, skipping Realm.
                // The `term` argument is used only afterwards, to add the scanned product to the
                // order.
                InfoResponseList<Product> response = await _repository.LoadProductsWithPaginationAsync(
                    isFetchDataFromServer: true,
                    cachingEnable: true,
                    term: "",
                    ignoreRealm: true,
                    type: "",
                    showOutOfStock: ShopSetting.show_out_of_stock,
                    forceSaveCache: false);
                if (response.success == 1)
                {
                    List<Product> productList = response.data;
                    var lstProductWithPriceLevels = productList.FindAll(item => item.price_levels.Count > 0);
                    lstProductWithPriceLevels.ForEach(product =>
                    {
                        // Price levels are numbered by position from 1. For example, three levels
                        // get the values 1, 2 and 3.
                        for (int i = 0; i < product.price_levels.Count; i++) product.price_levels[i].level_value = i + 1;
                    });
                    BaseProductList = new List<Product>(productList);
                    // The pinned list holds the products flagged as best selling from the fresh
                    // data.
                    PinProductList = productList.Where(it => it.best_selling_product).ToList();
                    // Temporary pause-sale flags are applied to the new base list, and the pause
                    // timer is updated before the loading overlay hides.
                    ApplyTempPauseSaleFlags(BaseProductList, true);
                    UpdateTempPauseScheduleTimer();
                    HideLoading();
                    // The barcode lookup runs only after the product list has been replaced, so it
                    // searches the freshly loaded data.
                    await OnScanBarcodeAddProductToOrderListAsync(term);
                }
                else
                {
                    // The loading overlay is hidden on every path: success, a non-success response
                    // or an exception.
                    HideLoading();
                }
            }
            catch (Exception ex)
            {
                HideLoading();
                _logError.Error(ex, ex.Message);
                _ = Helper.Utility.Instance.ShowAlertDialogAsync(ex.Message, "", "", SHOP_DIALOG_HOST);
            }
        }

        private async Task ShowWarningOverDataSizeAsync()
        {
            // Nothing happens unless the data-size flag is set.
            if (isOverDataSize)
            {
                var view = new WarningOverDataSizeView()
                {
                    DataContext = new WarningOverDataSizeViewModel()
                };
                // Any open dialog is closed first, so the host is free to show this warning.
                MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
                object response = await MaterialDesignThemes.Wpf.DialogHost.Show(view, SHOP_DIALOG_HOST);
                // Only a `true` result hides loading and opens the contact-admin flow. A `false`
                // result, a null result or a non-bool value does nothing.
                if (response is bool)
                {
                    bool isConfirmed = (bool)response;
                    if (isConfirmed)
                    {
                        HideLoading();
                        OnGotoContactAdmin();
                    }
                }
            }
        }
        #endregion

        #region Update version and notify
        /// <summary>
        /// Check if there's a new version and send notification
        /// </summary>
        private async Task CheckAndNotifyVersionUpdateAsync()
        {
            try
            {
                var extraSettings = SolveNorettings.ExtraSettingsObj;
                bool isDemoAccount = Helper.Utility.Instance.isDemoAccount();

                // The notification is sent only when the stored version code is lower than the
                // running one. Storing the new code afterwards means it is sent once per upgrade.
                if (extraSettings.lastRunVersionCode < Helper.Utility.Instance.VersionCode)
                {
                    // Send notification to telegram
                    if (!isDemoAccount)
                    {
                        int oldVersion = extraSettings.lastRunVersionCode;
                        string shopName = ShopSetting != null ? ShopSetting.name : "";
                        string shopEmail = ShopSetting != null ? ShopSetting.email : "";
                        string localWebServer = extraSettings.isEnableLocalWebserver ? "Yes" : "No";

                        string notificationMessage = $"New version update\n" +
                            $"Old version: {oldVersion}\n" +
                            $"New version: {Helper.Utility.Instance.Version} (Code: {Helper.Utility.Instance.VersionCode})\n" +
                            $"Shop: {shopName}\n" +
                            $"Email: {shopEmail}\n" +
                            $"LocalWebServer: {localWebServer}";

                        // The message goes to the new-version update channel, with the shop name
                        // passed separately. If this call throws, the code below is skipped, so
                        // the next run tries again.
                        Utility.Instance.NotifyTelegramValneLix(notificationMessage, TelegramChannel.UPDATE_NEW_VERSION, shopName);
                    }

                    // Update lastRunVersionCode to current version
                    extraSettings.lastRunVersionCode = Helper.Utility.Instance.VersionCode;
                    // The updated object is assigned back to `ExtraSettingsObj`. The
                    // `extraSettings` value of `SolveNorettings` is then written to the
                    // "extraSettings" field.
                    SolveNorettings.ExtraSettingsObj = extraSettings;
                    await SQLiteHelper.Instance.UpdateField("extraSettings", SolveNorettings.extraSettings);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged through the static Serilog `Log`, not through `_logError`.
                Log.Error(ex, "Failed to send version update notification");
            }
        }
        #endregion
    }
}
