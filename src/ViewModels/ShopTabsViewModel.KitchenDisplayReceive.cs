/*
 * Processes kitchen display actions that arrive as messages: order done, order cancel, toggles for
 * the Cooking, Priority and Issue alerts, clear all, print, and a count of paused sales. Most
 * handlers log the action and then look for the order table id on every entry in
 * KitchenDisplayList. They change the SQLite rows and the in-memory lists, then publish the
 * changed displays through MQTTKitchenDisplayOrderTableAllSentEvent. When a paused sale exists for
 * the action's table number, they also edit its alerts or products and persist it, or they pass
 * the work to HandleReceiveOrderUpdateAllAsync or to the KitchenPauseSales queue. The handlers are
 * async void, so they catch their own exceptions, log them and show a dialog on SHOP_DIALOG_HOST.
 */
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.DatabaseServices;
using solbeto.Helper;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using System.Drawing.Printing;
using solbeto.Views;
using Prism.Regions;
using Serilog;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region ================ KITCHEN DISPLAY ======================

        /// <summary>
        /// Handles a done action. The order table with the action's id is removed from every
        /// display that holds it, both in SQLite and in memory, and then the first Cooking alert is
        /// dropped from the paused sale for the table.
        /// </summary>
        private async void ReceiveKitchenDisplayDone(KitchenDisplayAction kitchen)
        {
            WriteLogFilesForKitchenDisplay(kitchen, "oblarex/kitchen/order_done");
            try
            {
                // With no displays at all, nothing is removed and the paused sale is left as it
                // is.
                if (KitchenDisplayList.Count > 0)
                {
                    // Collects only the displays that held the table, so subscribers receive just
                    // the changed ones. When no display matched, an empty list is still published.
                    List<KitchenDisplayData> kitchenDisplayList = new List<KitchenDisplayData>();
                    for (int index = 0; index < KitchenDisplayList.Count; index++)
                    {
                        var kitchenDisplay = KitchenDisplayList[index];
                        // The same order table id can sit on several displays, so every display is
                        // searched rather than stopping at the first hit.
                        var indexTable = kitchenDisplay.KitchenDisplayOrderTables.FindIndex(item => item.id.Equals(kitchen.order_table.id));
                        if (indexTable >= 0)
                        {
                            KitchenDisplayOrderTable orderTable = kitchenDisplay.KitchenDisplayOrderTables[indexTable];
                            // Deletes by table id plus kitchen id, outside any transaction, before
                            // touching memory. If the delete throws, the in-memory list is left
                            // unchanged and the catch below runs.
                            await SQLiteHelper.Instance.DeleteKitchenDisplayOrderTableByIds(new List<OrderLinesQuery>()
                            {
                                new OrderLinesQuery() { orderTableId = orderTable.id, kitchenId = orderTable.kitchenId }
                            });
                            // Uses the index found before the await, so the list must not change
                            // elsewhere between the lookup and this removal.
                            kitchenDisplay.KitchenDisplayOrderTables.RemoveAt(indexTable);
                            kitchenDisplayList.Add(kitchenDisplay);
                        }
                    }
                    _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Publish(kitchenDisplayList);

                    // Paused sales are found by table number, not by order id, so the action's
                    // table_no has to match the stored sale.
                    PauseSale pauseSale = await PauseSaleHelper.Instance.GetByTableNo(kitchen.order_table.table_no);
                    if (pauseSale == null) return;

                    // The ToList copy is only for the search; the removal below acts on the sale's
                    // own alert collection, and only the first Cooking entry goes.
                    int cookingIndex = pauseSale.alert.ToList().FindIndex((string status) => { return status.Equals(ActionKitchenType.Cooking.Value); });
                    if (cookingIndex > -1)
                    {
                        pauseSale.alert.RemoveAt(cookingIndex);
                        // alert_list is the serialized copy of alert, so it is rebuilt before
                        // UpdateById for the stored row to reflect the removal.
                        pauseSale.alert_list = Utility.Instance.SerializeObject(pauseSale.alert);
                        await PauseSaleHelper.Instance.UpdateById(pauseSale);
                        // Only reached when something changed, so a sale with no Cooking alert is
                        // not stored or broadcast again.
                        PublishPauseSaleAll();
                    }
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Handles a cancel action. With no paused sale, the order table is deleted from the
        /// display. Otherwise the cancelled lines are subtracted from the sale's products and the
        /// sale is either updated at once or queued as a KitchenPauseSale for lines the sale does
        /// not contain.
        /// </summary>
        private async void ReceiveKitchenDisplayCancel(KitchenDisplayAction kitchen)
        {
            WriteLogFilesForKitchenDisplay(kitchen, "oblarex/kitchen/order_delete");
            try
            {
                // Lets HandleReceiveOrderUpdateAllAsync be called directly only once per action,
                // even when several displays hold the same table.
                bool isUpdate = true;
                if (KitchenDisplayList.Count > 0)
                {
                    for (int index = 0; index < KitchenDisplayList.Count; index++)
                    {
                        var kitchenDisplay = KitchenDisplayList[index];
                        var indexTable = kitchenDisplay.KitchenDisplayOrderTables.FindIndex(item => item.id.Equals(kitchen.order_table.id));
                        if (indexTable >= 0)
                        {
                            KitchenDisplayOrderTable orderTable = null;

                            List<Product> orderPauseSaleList;
                            List<Product> newOrderCancelList = new List<Product>();

                            // The sale is read again for each matching display, so each pass works
                            // from freshly deserialized products.
                            var pauseSale = await PauseSaleHelper.Instance.GetByTableNo(kitchen.order_table.table_no);
                            if (pauseSale == null)
                            {
                                // One transaction per display covers only this delete. On failure
                                // it is rolled back and logged without a dialog, and the display
                                // is still published below with its list as it then stands.
                                var trans = SQLiteHelper.Instance.GetDBTransaction();
                                try
                                {

                                    KitchenDisplayOrderTable importOrderTable = kitchenDisplay.KitchenDisplayOrderTables[indexTable];
                                    await SQLiteHelper.Instance.DeleteKitchenDisplayOrderTableByIds(new List<OrderLinesQuery>()
                                    {
                                        new OrderLinesQuery() { orderTableId = importOrderTable.id, kitchenId = importOrderTable.kitchenId }
                                    }, trans);
                                    // Removed from memory only after the delete call returns, so a
                                    // failed delete leaves the entry in place.
                                    kitchenDisplay.KitchenDisplayOrderTables.RemoveAt(indexTable);
                                    trans.Commit();
                                }
                                catch (Exception exDelete)
                                {
                                    trans.TryRollback(_logError);
                                    _logError.Error(exDelete, exDelete.Message);
                                }

                                List<KitchenDisplayData> kitchenDataList = new List<KitchenDisplayData>() { kitchenDisplay };
                                _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Publish(kitchenDataList);
                            }
                            else
                            {
                                // Lines sent with the action take precedence. When the action
                                // carries none, the lines stored on the display's order table are
                                // used, so an empty line list cancels every line of the table.
                                if (kitchen.order_table.order_lines.Count > 0)
                                {
                                    orderTable = kitchen.order_table;
                                }
                                else
                                {
                                    orderTable = kitchenDisplay.KitchenDisplayOrderTables[indexTable];
                                }

                                // product_list is the serialized form of the sale's products. The
                                // edited list is written back to product_list only in the
                                // immediate-update branch below.
                                orderPauseSaleList = Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list);


                                orderTable.order_lines.ForEach(orderLine =>
                                {
                                    // A line with a topping code is matched on topping_code; any
                                    // other line is matched on the product's order_id against the
                                    // line id. Only the first match is used.
                                    int indexPauseSale = orderPauseSaleList.FindIndex(order => string.IsNullOrWhiteSpace(orderLine.toppingCode) ? order.order_id.Equals(orderLine.id) : orderLine.toppingCode.Equals(order.topping_code));
                                    if (indexPauseSale > -1)
                                    {
                                        // Takes the cancelled units off the product's stock. For
                                        // example, stock 3 and unit 1 leave 2 and the product
                                        // stays; stock 2 and unit 2 give 0 and the product is
                                        // removed. The test is exact equality on a double, so any
                                        // other result stays as the new stock.
                                        Double stock = orderPauseSaleList[indexPauseSale].stock.Subtract(orderLine.unit).ToDouble();
                                        if (stock == 0)
                                        {
                                            orderPauseSaleList.RemoveAt(indexPauseSale);
                                        }
                                        else
                                        {
                                            orderPauseSaleList[indexPauseSale].stock = stock;

                                            // For products with attributes, the first SKU's stock
                                            // is kept equal to the product's stock; the other SKUs
                                            // are not touched.
                                            if (orderPauseSaleList[indexPauseSale].attribute_status)
                                            {
                                                if (orderPauseSaleList[indexPauseSale].sku_list?.Count > 0)
                                                {
                                                    orderPauseSaleList[indexPauseSale].sku_list[0].stock = orderPauseSaleList[indexPauseSale].stock;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {

                                        // A line missing from the sale is looked up in
                                        // BaseProductList by product id. If found, a clone
                                        // carrying the cancelled units is kept for the queued
                                        // path; lines found in neither list are dropped.
                                        int indexBaseProduct = BaseProductList.FindIndex(baseProduct => baseProduct._id.Equals(orderLine.id));
                                        if (indexBaseProduct > -1)
                                        {
                                            // Cloned so that setting stock and the decoration flag
                                            // does not alter the shared BaseProductList entry.
                                            var productClone = ObjectCopier.Clone(BaseProductList[indexBaseProduct]);
                                            productClone.stock = orderLine.unit;
                                            productClone.is_text_decoration = true;
                                            newOrderCancelList.Add(productClone);
                                        }
                                    }
                                });

                                // The immediate path runs only when every line matched a sale
                                // product. A single unmatched line sends the action to the queue
                                // instead, and the stock changes made above to orderPauseSaleList
                                // are not serialized here.
                                if (newOrderCancelList.Count == 0)
                                {
                                    if (isUpdate)
                                    {
                                        pauseSale.product_list = Utility.Instance.SerializeObject(orderPauseSaleList);
                                        // Wraps the edited sale in the same envelope shape as a
                                        // received update, keyed by the order table id and filled
                                        // with this device's platform, version and name, so it
                                        // goes through the normal update handling as a Delete.
                                        var infoResponseMQTTList = new InfoResponseMQTTList<PauseSale>();
                                        infoResponseMQTTList._id = kitchen.order_table.id;
                                        infoResponseMQTTList.data = new List<PauseSale>() { pauseSale };
                                        infoResponseMQTTList.platform = "windows";
                                        infoResponseMQTTList.version = Utility.Instance.Version;
                                        infoResponseMQTTList.device_name = SolveNorettings.DeviceName;
                                        // The call is not awaited, so this loop carries on while
                                        // the update is handled.
                                        HandleReceiveOrderUpdateAllAsync(infoResponseMQTTList, ActionKitchenType.Delete.Value, kitchen.ShowId, "", kitchen.order_table.id, false);
                                        isUpdate = false;
                                    }
                                }
                                else
                                {
                                    // The queue entry keeps the unmatched clones, the sale as read
                                    // above, the Delete action and the display id. Enabling
                                    // timerKitchenPauseSale starts that timer.
                                    KitchenPauseSales.Add(new KitchenPauseSale() { _id = kitchen.order_table.id, orders = newOrderCancelList, currentPauseSale = pauseSale, action = ActionKitchenType.Delete.Value, showId = kitchen.ShowId });
                                    timerKitchenPauseSale.IsEnabled = true;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Toggles the Cooking alert on each matching order table and mirrors the toggle on the
        /// table's paused sale. A single transaction covers every alert write; it is committed on
        /// each normal exit and rolled back if anything throws.
        /// </summary>
        private async void ReceiveKitchenDisplayCooking(KitchenDisplayAction kitchen)
        {
            WriteLogFilesForKitchenDisplay(kitchen, "oblarex/kitchen/order_cooking");
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                if (KitchenDisplayList.Count > 0)
                {
                    List<KitchenDisplayData> kitchenDisplayList = new List<KitchenDisplayData>();
                    // Set when any display gained the alert in this call. It decides below whether
                    // a sale that already has Cooking keeps it.
                    bool forceAddAlert = false;
                    for (int index = 0; index < KitchenDisplayList.Count; index++)
                    {
                        var kitchenDisplay = KitchenDisplayList[index];
                        var indexTable = kitchenDisplay.KitchenDisplayOrderTables.FindIndex(item => item.id.Equals(kitchen.order_table.id));
                        if (indexTable >= 0)
                        {
                            var orderTable = kitchenDisplay.KitchenDisplayOrderTables[indexTable];
                            // Acts as a toggle: the first Cooking entry is removed if present,
                            // otherwise one is added. Each display is toggled on its own, so one
                            // may gain the alert while another loses it.
                            int cookingIndex = orderTable.alert.FindIndex((string status) => { return status.Equals(ActionKitchenType.Cooking.Value); });

                            // The rows for this id are replaced by the whole current alert list,
                            // so every remaining alert is rewritten, not only Cooking.
                            var idsOrderAlert = new List<string> { orderTable.id };
                            if (cookingIndex > -1)
                            {
                                orderTable.alert.RemoveAt(cookingIndex);
                            }
                            else
                            {
                                orderTable.alert.Add(ActionKitchenType.Cooking.Value);
                                forceAddAlert = true;
                            }

                            var orderAlerts = orderTable.alert.Select((string item) =>
                            {
                                return new OrderAlert() { alertId = orderTable.id, name = item };
                            }).ToList();

                            await SQLiteHelper.Instance.UpdateOrderAlertList(idsOrderAlert, orderAlerts, trans);

                            kitchenDisplayList.Add(kitchenDisplay);
                        }
                    }
                    // Publishes every display that held the table, whichever way its alert
                    // flipped.
                    _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Publish(kitchenDisplayList);

                    PauseSale pauseSale = await PauseSaleHelper.Instance.GetByTableNo(kitchen.order_table.table_no);
                    if (pauseSale == null) { trans.Commit(); return; }
                    // For example, a display without Cooking gains it and the sale already has it:
                    // the method commits and returns, leaving the sale as it is. If the display
                    // instead lost Cooking, the sale loses it too. If the sale has no Cooking, it
                    // gains one either way.
                    int indexPauseSaleCooking = pauseSale.alert.ToList().FindIndex((string status) => { return status.Equals(ActionKitchenType.Cooking.Value); });
                    if (indexPauseSaleCooking > -1)
                    {
                        if (forceAddAlert) { trans.Commit(); return; }
                        pauseSale.alert.RemoveAt(indexPauseSaleCooking);
                    }
                    else
                    {
                        pauseSale.alert.Add(ActionKitchenType.Cooking.Value);
                    }
                    // alert_list is rebuilt from alert so the stored sale matches the edited list.
                    pauseSale.alert_list = Utility.Instance.SerializeObject(pauseSale.alert);
                    await PauseSaleHelper.Instance.UpdateById(pauseSale);
                    PublishPauseSaleAll();
                }
                // Also reached when KitchenDisplayList is empty, which commits a transaction with
                // no writes.
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }


        /// <summary>
        /// Follows the same steps as the Cooking handler, applied to the Priority alert. Its error
        /// dialog uses ShowAlertDialogAsync rather than the foreground variant used by the other
        /// handlers.
        /// </summary>
        private async void ReceiveKitchenDisplayPriority(KitchenDisplayAction kitchen)
        {
            WriteLogFilesForKitchenDisplay(kitchen, "oblarex/kitchen/order_priority");
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                if (KitchenDisplayList.Count > 0)
                {
                    List<KitchenDisplayData> kitchenDisplayList = new List<KitchenDisplayData>();
                    // Records that some display gained Priority in this call, so a sale that
                    // already has Priority keeps it instead of being toggled off.
                    bool forceAddAlert = false;
                    for (int index = 0; index < KitchenDisplayList.Count; index++)
                    {
                        var kitchenDisplay = KitchenDisplayList[index];
                        var indexTable = kitchenDisplay.KitchenDisplayOrderTables.FindIndex(item => item.id.Equals(kitchen.order_table.id));
                        if (indexTable >= 0)
                        {
                            var orderTable = kitchenDisplay.KitchenDisplayOrderTables[indexTable];
                            // Removes the first Priority entry when present and adds one when
                            // absent, for each display on its own.
                            int priorityIndex = orderTable.alert.FindIndex((string status) => { return status.Equals(ActionKitchenType.Priority.Value); });

                            var idsOrderAlert = new List<string> { orderTable.id };
                            if (priorityIndex > -1)
                            {
                                orderTable.alert.RemoveAt(priorityIndex);
                            }
                            else
                            {
                                orderTable.alert.Add(ActionKitchenType.Priority.Value);
                                forceAddAlert = true;
                            }


                            var orderAlerts = orderTable.alert.Select((string item) =>
                            {
                                return new OrderAlert() { alertId = orderTable.id, name = item };
                            }).ToList();

                            // Replaces the stored alerts for this id with the full current list
                            // inside the shared transaction.
                            await SQLiteHelper.Instance.UpdateOrderAlertList(idsOrderAlert, orderAlerts, trans);

                            kitchenDisplayList.Add(kitchenDisplay);
                        }
                    }
                    _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Publish(kitchenDisplayList);

                    PauseSale pauseSale = await PauseSaleHelper.Instance.GetByTableNo(kitchen.order_table.table_no);
                    if (pauseSale == null) { trans.Commit(); return; }
                    // When the sale has Priority, it is removed only if no display gained it in
                    // this call; when the sale lacks it, it is added either way.
                    int indexPausePriority = pauseSale.alert.ToList().FindIndex((string status) => { return status.Equals(ActionKitchenType.Priority.Value); });
                    if (indexPausePriority > -1)
                    {
                        if (forceAddAlert) { trans.Commit(); return; }
                        pauseSale.alert.RemoveAt(indexPausePriority);
                    }
                    else
                    {
                        pauseSale.alert.Add(ActionKitchenType.Priority.Value);
                    }
                    pauseSale.alert_list = Utility.Instance.SerializeObject(pauseSale.alert);
                    await PauseSaleHelper.Instance.UpdateById(pauseSale);
                    PublishPauseSaleAll();
                }
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Follows the same steps as the Cooking handler, applied to the Issue alert, with one
        /// transaction committed on every normal exit and rolled back on error.
        /// </summary>
        private async void ReceiveKitchenDisplayIssue(KitchenDisplayAction kitchen)
        {
            WriteLogFilesForKitchenDisplay(kitchen, "oblarex/kitchen/order_issue");

            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                if (KitchenDisplayList.Count > 0)
                {
                    List<KitchenDisplayData> kitchenDisplayList = new List<KitchenDisplayData>();
                    // Records that some display gained Issue, so an Issue alert already on the
                    // sale is kept rather than removed.
                    bool forceAddAlert = false;
                    for (int index = 0; index < KitchenDisplayList.Count; index++)
                    {
                        var kitchenDisplay = KitchenDisplayList[index];
                        var indexTable = kitchenDisplay.KitchenDisplayOrderTables.FindIndex(item => item.id.Equals(kitchen.order_table.id));
                        if (indexTable >= 0)
                        {
                            var orderTable = kitchenDisplay.KitchenDisplayOrderTables[indexTable];
                            // Toggles Issue on each display separately: the first entry is removed
                            // if present, otherwise one is added.
                            int issueIndex = orderTable.alert.FindIndex((string status) => { return status.Equals(ActionKitchenType.Issue.Value); });

                            var idsOrderAlert = new List<string> { orderTable.id };
                            if (issueIndex > -1)
                            {
                                orderTable.alert.RemoveAt(issueIndex);
                            }
                            else
                            {
                                orderTable.alert.Add(ActionKitchenType.Issue.Value);
                                forceAddAlert = true;
                            }

                            var orderAlerts = orderTable.alert.Select((string item) =>
                            {
                                return new OrderAlert() { alertId = orderTable.id, name = item };
                            }).ToList();

                            await SQLiteHelper.Instance.UpdateOrderAlertList(idsOrderAlert, orderAlerts, trans);

                            kitchenDisplayList.Add(kitchenDisplay);
                        }
                    }
                    _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Publish(kitchenDisplayList);

                    PauseSale pauseSale = await PauseSaleHelper.Instance.GetByTableNo(kitchen.order_table.table_no);
                    if (pauseSale == null) { trans.Commit(); return; }
                    // For example, no display had Issue and the sale does: the flag is set and the
                    // method commits without touching the sale. When the sale lacks Issue, it is
                    // added whatever the displays did.
                    int indexPauseSaleIssue = pauseSale.alert.ToList().FindIndex((string status) => { return status.Equals(ActionKitchenType.Issue.Value); });
                    if (indexPauseSaleIssue > -1)
                    {
                        if (forceAddAlert) { trans.Commit(); return; }
                        pauseSale.alert.RemoveAt(indexPauseSaleIssue);
                    }
                    else
                    {
                        pauseSale.alert.Add(ActionKitchenType.Issue.Value);
                    }
                    pauseSale.alert_list = Utility.Instance.SerializeObject(pauseSale.alert);
                    await PauseSaleHelper.Instance.UpdateById(pauseSale);
                    PublishPauseSaleAll();
                }
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Clears every order table from one display, picked by ShowId, when the condition is
        /// "ALL". Any other condition changes nothing and just commits the transaction.
        /// </summary>
        private async void ReceiveKitchenDisplayClearOrderAll(KitchenDisplayConditionAction kitchen)
        {
            // The condition action carries no order table, so a KitchenDisplayAction holding only
            // the ShowId is built for the log call.
            WriteLogFilesForKitchenDisplay(new KitchenDisplayAction() { ShowId = kitchen.ShowId }, "oblarex/kitchen/order_clear_all");

            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                if (KitchenDisplayList.Count > 0)
                {
                    // Only the first display with a matching ShowId is cleared.
                    int index = KitchenDisplayList.FindIndex(display => display.ShowId.Equals(kitchen.ShowId));
                    if (index < 0) { trans.Commit(); return; }
                    // String.Equals is ordinal and case-sensitive here; a null condition throws
                    // and ends up in the catch with a rollback.
                    if (kitchen.condition.Equals("ALL"))
                    {
                        // The display's ShowId is passed as the kitchen id for the delete. The
                        // rows go first, then the in-memory list, and only this one display is
                        // published.
                        await SQLiteHelper.Instance.DeleteKitchenDisplayOrderTableByKitchenId(KitchenDisplayList[index].ShowId, trans);
                        KitchenDisplayList[index].KitchenDisplayOrderTables.Clear();
                        var kitchenDataList = new List<KitchenDisplayData>() { KitchenDisplayList[index] };
                        _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Publish(kitchenDataList);
                    }
                }
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Prints the action's lines to the kitchen printer, taking product details from the
        /// table's paused sale. Nothing is written to the database.
        /// </summary>
        private async void ReceiveKitchenDisplayPrint(KitchenDisplayAction kitchen)
        {
            WriteLogFilesForKitchenDisplay(kitchen, "oblarex/kitchen/order_print");
            try
            {
                if (KitchenDisplayList.Count > 0)
                {
                    var pauseSale = await PauseSaleHelper.Instance.GetByTableNo(kitchen.order_table.table_no);
                    // Without a paused sale for the table, nothing is queued for printing.
                    if (pauseSale == null) return;

                    var realmOrderList = Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list);
                    List<OrderLines> orderList = kitchen.order_table.order_lines;
                    List<Product> printOrderList = new List<Product>();
                    orderList.ForEach(order =>
                    {
                        // Lines are matched on order_id only, with no topping code check as the
                        // cancel handler has. Lines with no match are skipped, and an empty list
                        // is still passed on when none match.
                        int index = realmOrderList.FindIndex(realmOrder => realmOrder.order_id.Equals(order.id));
                        if (index > -1)
                        {
                            // Cloned so the stock change below does not alter the deserialized
                            // sale products. stock then carries the quantity to print; for
                            // example, a sale product with stock 3 and a line of unit 1 prints as
                            // 1.
                            var productClone = ObjectCopier.Clone(realmOrderList[index]);
                            productClone.stock = order.unit;
                            printOrderList.Add(productClone);
                        }
                    });
                    // Hands the sale and the selected products to the printer queue as a Kitchen
                    // print.
                    AddQueuePrinterList(pauseSale, printOrderList, "", PrintPauseSaleType.Kitchen);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }
        #endregion


        #region ================ KITCHEN DISPLAY - RECEIVE DATA ================
        /// <summary>
        /// Receives the current number of paused sales and stores it both on Utility.Instance and
        /// on this view model's PauseSaleCount. Errors are only logged, with no dialog.
        /// </summary>
        private void OnReceiveTableCount(int count)
        {
            try
            {
                Utility.Instance.PauseSaleCount = count;
                PauseSaleCount = count;
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }
        #endregion
    }
}
