/*
 * Applies order messages that arrive over MQTT from client devices to the locally stored pause
 * sales (held, unpaid bills): item updates, deletes, a full resync, moves, split payments and
 * invoice prints. Each handler reads the first record in `responseList.data`, or the whole list
 * for the resync, and writes the change through `PauseSaleHelper`. It then calls
 * `UpdatePauseSaleCount(-1)` and republishes the list with `PublishPauseSaleAll`, shows a toast
 * and records an Analytics event. Where the sender expects a reply, a non-empty `topic` gets an
 * `MQTTResponseSentEvent` on the same topic with "request" swapped for "response", and an empty
 * topic gets the old-version event that echoes the whole message. Exceptions are logged and shown
 * in an error dialog on `SHOP_DIALOG_HOST`, and no reply is sent in that case.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AppCenter.Analytics;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Mvvm;
using Prism.Regions;
using Application = System.Windows.Application;

#endregion

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Merges an item update from a client device into the stored pause sale with the same id.
        /// A repeated transaction is only acknowledged. A record missing locally is handed to the
        /// add handler. A buffet-package conflict, or a note item on a split table, is refused.
        /// Otherwise the order list, totals, sub-table data, queue number, kitchen output and
        /// alerts are rebuilt, the record is saved, an open cart for that table is reloaded, and
        /// the sender is answered.
        /// </summary>
        private async Task HandleReceiveOrderUpdateItemAsync(InfoResponseMQTTList<PauseSale> responseList, string action, string topic = "", string pauseSaleClientId = "")
        {
            try
            {
                // Only the first record is used; an empty `data` list throws here and ends in the
                // catch block below.
                var pauseSaleClient = responseList.data[0];
                // fix pause sale client request id by request _id
                if (!string.IsNullOrWhiteSpace(pauseSaleClientId))
                {
                    // A non-blank `pauseSaleClientId` replaces the incoming `_id`, so the lookup
                    // below and the saved record both use it.
                    pauseSaleClient._id = pauseSaleClientId;
                }

                // A null result means the bill is not stored locally, which sends control to
                // `HandleReceiveOrderAddAsync` at the end of the method.
                PauseSale pauseSaleDB = await PauseSaleHelper.Instance.GetById(pauseSaleClient._id);
                // Duplicate check against the stored record: if its `transactionIds` already hold
                // this transaction id, the sender is acknowledged and nothing changes. For
                // example, a resent message with id "t1" against a stored list ["t1"] only
                // produces the reply.
                if (!string.IsNullOrWhiteSpace(responseList.transaction_id) && pauseSaleDB != null && pauseSaleDB.transactionIds.Any(id => id.Equals(responseList.transaction_id)))
                {
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        // `Replace` swaps every occurrence of "request" in the topic, so
                        // "shop/request/order" is answered on "shop/response/order".
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>()
                        {
                            topic = topic.Replace("request", "response"),
                            transaction_id = responseList.transaction_id,
                        });
                    }
                    else
                    {
                        // With no topic, the whole incoming message is echoed back through the
                        // older response event.
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    }
                    return;
                }
                // have table in POS DB
                if (pauseSaleDB != null)
                {
                    // add transactionIds from request to prevent in case resend same request 
                    if (!string.IsNullOrWhiteSpace(responseList.transaction_id))
                    {
                        // The id is appended to the incoming record's list, while the duplicate
                        // check above reads the list of the stored record `pauseSaleDB`.
                        pauseSaleClient.transactionIds.Add(responseList.transaction_id);
                    }
                    // Set Title Restaurant
                    if (string.IsNullOrWhiteSpace(pauseSaleClient.name))
                    {
                        // Uses the first `TitleTableList` entry with the same `table_no`, and
                        // falls back to the number as text. For example, table 7 with no entry
                        // becomes "7". Outside Restaurant mode, the incoming `title` is used
                        // instead.
                        var titleTable = TitleTableList.Where(it => it.table_no == pauseSaleClient.table_no).FirstOrDefault();
                        var nameTable = titleTable?.name ?? pauseSaleClient.table_no.ToString();
                        pauseSaleClient.name = SolveNorettings.ModeType.Equals("Restaurant") ? nameTable : pauseSaleClient.title;
                    }

                    // check pausesale selected buffet promotion id and new order selected buffet promotion id is different
                    if (
                        !string.IsNullOrEmpty(pauseSaleDB.selected_buffet_promotion_id) &&
                        !string.IsNullOrEmpty(pauseSaleClient.selected_buffet_promotion_id) &&
                        pauseSaleClient.selected_buffet_promotion_id != pauseSaleDB.selected_buffet_promotion_id
                    )
                    {
                        // This path is taken only when both package ids are non-empty and differ.
                        // The toast names the old and new package titles, the sender is
                        // acknowledged, and the method returns before anything is saved.
                        ToastMessage("คำสั่งยกเลิกเพราะเครื่องลูกมีการเปลี่ยน Buffet package จาก " + pauseSaleDB.selected_buffet_promotion_title + " เป็น " + pauseSaleClient.selected_buffet_promotion_title, true, "success");
                        if (!string.IsNullOrWhiteSpace(topic))
                        {
                            _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>()
                            {
                                topic = topic.Replace("request", "response"),
                                transaction_id = responseList.transaction_id,
                            });
                        }
                        else
                        {
                            _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                        }
                        return;
                    }

                    // When the stored id is non-null, the stored package wins, and the client copy
                    // takes its id, title and time limit. This test is a null check rather than
                    // the empty check above, so a stored empty id also overwrites the client's id.
                    if (pauseSaleDB.selected_buffet_promotion_id != null)
                    {
                        pauseSaleClient.selected_buffet_promotion_id = pauseSaleDB.selected_buffet_promotion_id;
                        pauseSaleClient.selected_buffet_promotion_title = pauseSaleDB.selected_buffet_promotion_title;
                        pauseSaleClient.buffetTableTimeLimit = pauseSaleDB.buffetTableTimeLimit;
                    }
                    else
                    {
                        // With no stored package, the client's package is copied into the stored
                        // record. A client time limit of 0 counts as unset and becomes
                        // `DefaultBuffetTimeLimit` on both copies.
                        pauseSaleDB.selected_buffet_promotion_id = pauseSaleClient.selected_buffet_promotion_id;
                        pauseSaleDB.selected_buffet_promotion_title = pauseSaleClient.selected_buffet_promotion_title;
                        if (pauseSaleClient.buffetTableTimeLimit == 0)
                        {
                            pauseSaleDB.buffetTableTimeLimit = Utility.Instance.SolveNorettings.DefaultBuffetTimeLimit;
                            pauseSaleClient.buffetTableTimeLimit = Utility.Instance.SolveNorettings.DefaultBuffetTimeLimit;
                        }
                        else
                        {
                            pauseSaleDB.buffetTableTimeLimit = pauseSaleClient.buffetTableTimeLimit;
                        }
                    }
                    // `title` is made equal to the resolved `name`, and `name_length` is derived
                    // from it for display.
                    pauseSaleClient.title = pauseSaleClient.name;
                    var nameLength = Utility.Instance.GetTitleTableNameLength(pauseSaleClient.name);
                    pauseSaleClient.name_length = nameLength;

                    // `product_list` is serialized text. The deserialized list holds only the
                    // items sent in this update, and later steps use it to decide on sub-table
                    // entries, the queue number, kitchen output and alerts.
                    var newOrderAdjustStockList = Utility.Instance.DeserializeObjectList<Product>(pauseSaleClient.product_list);
                    newOrderAdjustStockList.ForEach(order =>
                    {
                        // Topping items, or otherwise quick-sale items, keep their existing code
                        // and get their `order_id` when the code is blank.
                        if (order.enable_topping)
                        {
                            order.topping_code = string.IsNullOrWhiteSpace(order.topping_code) ? order.order_id : order.topping_code;
                        }
                        else if (order.quick_sale_status)
                        {
                            order.quick_sale_code = string.IsNullOrWhiteSpace(order.quick_sale_code) ? order.order_id : order.quick_sale_code;
                        }
                        // The before-update price and cost are filled from the current values only
                        // when they are zero or negative, so values set earlier are kept.
                        if (order.price_before_update <= 0)
                        {
                            order.price_before_update = order.price;
                        }
                        if (order.cost_before_update <= 0)
                        {
                            order.cost_before_update = order.cost;
                        }
                    });

                    // Builds the bill's order list from the new items and the stored record. That
                    // list, not the raw new items, feeds the totals and the saved pause sale.
                    var newOrderPauseSaleList = ShopHelper.Instance.GetNewOrderPauseSaleForClientDevice(newOrderAdjustStockList, pauseSaleDB);
                    // The stored alerts are captured here and used at the end to rebuild the alert
                    // list when items were added.
                    var alertList = pauseSaleDB.alert;
                    // Get Member Data
                    Member member = Utility.Instance.DeserializeObject<Member>(pauseSaleClient.member);
                    // Deserialize opject merchantFee from pausesale
                    MerchantFeeData merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSaleClient.merchant_fee);

                    // Update New Order List
                    ShopHelper.Instance.HandleUpdateOrderList(newOrderPauseSaleList, member, SolveNorettings, ShopSetting, isTaxExclusive, RelationPriceParentDict, RelationPriceDict);
                    // The running number and creation time come from the stored record, so an
                    // update does not reset them.
                    pauseSaleClient.increment_number = pauseSaleDB.increment_number;
                    pauseSaleClient.createAt = pauseSaleDB.createAt;

                    // A non-empty `sub_table_list` means the bill has been divided into
                    // sub-tables, which needs the extra bookkeeping below.
                    if (!string.IsNullOrWhiteSpace(pauseSaleDB.sub_table_list))
                    {
                        var productList = Utility.Instance.DeserializeObjectList<Product>(pauseSaleDB.product_list);
                        // `GetDifferentOrderPauseSale` compares the new order list with the stored
                        // products. If any item in that difference is a text note
                        // (`is_text_decoration`), the update is refused: the sender is
                        // acknowledged, a broadcast goes to its `ticket_id`, an error toast is
                        // shown, and the method returns unsaved.
                        var newOrderList = ShopHelper.Instance.GetDifferentOrderPauseSale(newOrderPauseSaleList, productList);
                        var textNoteItemsInOrderList = newOrderList.Where(item => item.is_text_decoration).ToList();
                        if (textNoteItemsInOrderList.Count > 0)
                        {
                            if (!string.IsNullOrWhiteSpace(topic))
                            {
                                _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>()
                                {
                                    topic = topic.Replace("request", "response"),
                                    transaction_id = responseList.transaction_id,
                                });
                            }
                            else
                            {
                                _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                            }
                            _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast()
                            {
                                id = responseList.ticket_id,
                                message = "ไม่สามารถปรับปรุงออเดอร์ได้ เนื่องจากมีโต๊ะย่อย"
                            });
                            ToastMessage("ไม่สามารถปรับปรุงออเดอร์ได้ เนื่องจากมีโต๊ะย่อย", true, "error");
                            return;
                        }
                        else if (responseList.to != null && responseList.to.Count > 0 && responseList.to[0] != 0)
                        {
                            int subTableNumber = responseList.to[0];

                            // A null result from deserializing is replaced with an empty list, so
                            // a sub-table can still be created.
                            var subTableList = Utility.Instance.DeserializeObjectList<SubTableData>(pauseSaleDB.sub_table_list);
                            if (subTableList == null)
                            {
                                subTableList = new List<SubTableData>();
                            }
                            // A new sub-table is numbered one past the highest existing number,
                            // not by the requested number. For example, with sub-tables 1 and 3, a
                            // request for 5 creates sub-table 4, which later requests for 5 will
                            // not find.
                            var subTableData = subTableList.FirstOrDefault(st => st.subTableNo == subTableNumber);
                            if (subTableData == null)
                            {
                                var subTableProductList = Utility.Instance.DeserializeObjectList<Product>(pauseSaleDB.product_list);
                                // Starting totals come from the whole stored product list. They
                                // are replaced after the items are added, at the recalculation
                                // below.
                                var rawResult = ShopHelper.Instance.GetRawSummaryReceipt(pauseSaleDB, subTableProductList, PromotionList, new List<DiscountExtra>(), SolveNorettings, ShopSetting, false, RelationPriceParentDict, RelationPriceDict, MerchantFeeList, merchantFee);
                                var summaryResult = ShopHelper.Instance.GetSummaryReceipt(rawResult);
                                int maxSubTableNo = 0;
                                foreach (var item in subTableList)
                                {
                                    if (item.subTableNo > maxSubTableNo)
                                    {
                                        maxSubTableNo = item.subTableNo;
                                    }
                                }
                                subTableData = new SubTableData()
                                {
                                    mainTableNo = pauseSaleDB.table_no,
                                    subTableNo = maxSubTableNo + 1,
                                    customerAmount = 0,
                                    total = summaryResult.TotalPaid,
                                    serviceChargeRate = summaryResult.ServiceChargeRate,
                                    serviceChargeValue = summaryResult.ServiceChargeValue,
                                    productList = new List<Product>(),
                                    merchantFee = merchantFee,
                                    merchantFeeDisplay = summaryResult.MerchantFeeAmountExcludeVat != 0 ? summaryResult.MerchantFeeAmountExcludeVat : summaryResult.MerchantFeeAmount
                                };
                                subTableList.Add(subTableData);
                            }
                            if (subTableData.productList == null)
                            {
                                subTableData.productList = new List<Product>();
                            }

                            // The pricing update runs again, this time on the raw new items,
                            // because those items are the ones copied into the sub-table.
                            ShopHelper.Instance.HandleUpdateOrderList(newOrderAdjustStockList, member, SolveNorettings, ShopSetting, isTaxExclusive, RelationPriceParentDict, RelationPriceDict);
                            foreach (var newOrder in newOrderAdjustStockList)
                            {
                                // `FindIndexOrder` is run against a one-item collection as a match
                                // test. A matching sub-table line has the new `stock` (quantity)
                                // added to it. For attribute items the total is also mirrored onto
                                // the first SKU, for example 2 + 1 gives 3 on both.
                                Product itemOfSub = subTableData.productList.FirstOrDefault(p => Utility.Instance.FindIndexOrder(p, new ObservableCollection<Product>() { newOrder }) > -1);

                                if (itemOfSub != null)
                                {
                                    itemOfSub.stock = itemOfSub.stock.Addition(newOrder.stock).ToDouble();
                                    if (itemOfSub.attribute_status)
                                    {
                                        if (itemOfSub.sku_list?.Count > 0)
                                        {
                                            itemOfSub.sku_list[0].stock = itemOfSub.stock;
                                        }
                                    }
                                }
                                else
                                {
                                    // A clone is added, so the sub-table does not share `Product`
                                    // objects with `newOrderAdjustStockList`, which is also queued
                                    // for the kitchen.
                                    var itemData = ObjectCopier.Clone(newOrder);
                                    subTableData.productList.Add(itemData);
                                }
                            }

                            // The totals, service charge and merchant fee shown for the sub-table
                            // are recalculated from the sub-table's own product list.
                            var rawResultAfter = ShopHelper.Instance.GetRawSummaryReceipt(pauseSaleDB, subTableData.productList, PromotionList, new List<DiscountExtra>(), SolveNorettings, ShopSetting, false, RelationPriceParentDict, RelationPriceDict, MerchantFeeList, merchantFee);
                            var summaryResultAfter = ShopHelper.Instance.GetSummaryReceipt(rawResultAfter);
                            subTableData.total = summaryResultAfter.TotalPaid;
                            subTableData.serviceChargeRate = summaryResultAfter.ServiceChargeRate;
                            subTableData.serviceChargeValue = summaryResultAfter.ServiceChargeValue;
                            subTableData.merchantFee = merchantFee;
                            subTableData.merchantFeeDisplay = summaryResultAfter.MerchantFeeAmountExcludeVat != 0 ? summaryResultAfter.MerchantFeeAmountExcludeVat : summaryResultAfter.MerchantFeeAmount;

                            // The sub-table list is written back onto `pauseSaleDB`, which is
                            // passed to `GetNewPauseSale` below.
                            pauseSaleDB.sub_table_list = Utility.Instance.SerializeObject<SubTableData>(subTableList);
                        }
                    }
                    //update queue
                    if (SolveNorettings.isEnableQueuePauseSale && newOrderAdjustStockList.Count > 0)
                    {
                        // A queue number is drawn only when queueing is enabled and this update
                        // actually added items.
                        var queue = await OnRunPauseSaleQueueNumber();
                        int queue_num = queue;
                        pauseSaleClient.queue_number = queue_num;
                    }
                    // Set Note in Edit PauseSale
                    if (string.IsNullOrWhiteSpace(pauseSaleClient.note))
                    {
                        // A blank note takes the first quick-note template value.
                        pauseSaleClient.note = TemplatePauseSale.quick_note_one.value;
                    }
                    // Calculate Summary Receipt Raw
                    var rawSummaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(pauseSaleClient, newOrderPauseSaleList, PromotionList, new List<DiscountExtra>(), SolveNorettings, ShopSetting, false, RelationPriceParentDict, RelationPriceDict, MerchantFeeList, merchantFee);
                    var summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceipt);
                    // Add PauseSale And Add Order to PauseSale
                    var newPauseSale = ShopHelper.Instance.GetNewPauseSale(pauseSaleClient, newOrderPauseSaleList, summaryReceipt, false, pauseSaleDB);
                    // if new order add then Print Kitchen
                    if (newOrderAdjustStockList.Count > 0)
                    {
                        // Print Kitchen
                        if (responseList.print_order)
                        {
                            // The print job is keyed by ticket and device, for example ticket
                            // "A12" from device "POS2" gives "A12_POS2".
                            AddQueuePrinterList(newPauseSale, newOrderAdjustStockList, responseList.ticket_id + "_" + responseList.device_name, PrintPauseSaleType.Kitchen);
                        }
                        // Add Kitchen
                        if (KitchenDisplayList.Count > 0)
                        {
                            // The kitchen entry is queued in `KitchenPauseSales` only when kitchen
                            // displays exist. Enabling the timer is what later processes the
                            // queue.
                            KitchenPauseSales.Add(new KitchenPauseSale()
                            {
                                _id = responseList._id,
                                orders = newOrderAdjustStockList,
                                currentPauseSale = newPauseSale,
                                action = action,
                                queue = $"{pauseSaleClient.queue_number}"
                            });
                            timerKitchenPauseSale.IsEnabled = true;
                        }
                    }
                    //Remove alert canceled order for pause sale
                    if (newOrderAdjustStockList.Count == 0)
                    {
                        // An update that adds no items is treated as a cancellation. The alerts
                        // become just Cancel, unless Cancel is already present, in which case they
                        // are left unchanged.
                        var alertCancelOrder = newPauseSale.alert.ToList().Find((status) => status.Equals(ActionKitchenType.Cancel.Value));
                        if (alertCancelOrder == null)
                        {
                            newPauseSale.alert.Clear();
                            newPauseSale.alert.Add(ActionKitchenType.Cancel.Value);
                        }
                    }
                    else
                    {
                        // When items were added, the alerts are rebuilt from the stored ones minus
                        // WaitPayment. For example, a stored list [Cancel, WaitPayment] becomes
                        // [Cancel].
                        newPauseSale.alert.Clear();
                        alertList.Where(item => !item.Equals(ActionKitchenType.WaitPayment.Value)).ToList().ForEach(item => { newPauseSale.alert.Add(item); });
                    }
                    // `alert_list` is the serialized form of `alert` and must be refreshed before
                    // saving.
                    newPauseSale.alert_list = Utility.Instance.SerializeObject<string>(newPauseSale.alert);
                    await PauseSaleHelper.Instance.UpdateById(newPauseSale, new List<string>() { "table_no", "title", "name" });
                    string subtitle = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ" : "ชื่อบิล";
                    //Check for next and no clear order
                    if (TmpPauseSale != null && TmpPauseSale.table_no == pauseSaleClient.table_no)
                    {
                        Application.Current.Dispatcher.Invoke(async () =>
                        {
                            await Utility.Instance.ShowAlertDialogAsync("", subtitle + " " + pauseSaleDB.name + " มีออเดอร์ใหม่เข้ามา ปรับปรุงออเดอร์ในตะกร้าตอนนี้", "", SHOP_DIALOG_HOST);
                            OnClearOrderAll("normal");
                            SetPauseSaleToOrder(newPauseSale);
                        });
                    }
                    UpdatePauseSaleCount(-1);
                    PublishPauseSaleAll(responseList.ticket_id);
                    // Publish MQTT Response
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        // The reply also carries the queue number, which is 0 when none was
                        // assigned.
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<Object>()
                        {
                            topic = topic.Replace("request", "response"),
                            transaction_id = responseList.transaction_id,
                            queue_pausesale = pauseSaleClient?.queue_number ?? 0
                        });
                    }
                    else
                    {
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    }
                    // Show Notification
                    string subMessage = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : "จาก: " + responseList.device_name + " \n";
                    // The toast uses the name of the saved bill, with the sending device's name
                    // prefixed when one is given.
                    ToastMessage(subMessage + subtitle + " " + newPauseSale.name + " ปรับปรุงออเดอร์เรียบร้อย!!", true, "success");
                    Analytics.TrackEvent("Restaurant", new Dictionary<string, string>
                    {
                        { "EventAction", "ReceiveOrderUpdate" }
                    });
                }
                else // No have pausesale table in POS DB
                {
                    // A bill missing locally is treated as a brand-new order.
                    HandleReceiveOrderAddAsync(responseList);
                }
            }
            catch (Exception ex)
            {
                // Any failure above, including a bad `data` list or a failed save, ends here with
                // a log entry and an error dialog, and no reply is sent.
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Removes a pause sale requested by a client device. The delete is passed to the
        /// repository, and the record is removed from the local DB. Kitchen displays get a Cancel
        /// alert, and then the count, broadcast, reply, toast and Analytics event follow. An empty
        /// `data` list does nothing and sends no reply.
        /// </summary>
        private async void ReceiveOrderDelete(InfoResponseMQTTList<PauseSale> responseList, string topic = "")
        {
            if (responseList.data.Count > 0)
            {
                try
                {
                    var pauseSale = responseList.data[0];
                    try
                    {
                        _repository.DeletePauseSaleAsync(pauseSale);
                    }
                    catch (Exception)
                    {
                    }
                    // Remove Pause Sale From POS Local DB
                    await PauseSaleHelper.Instance.Delete(pauseSale);
                    // Add Action Cancel in Pause Sale Table
                    if (KitchenDisplayList.Count > 0)
                    {
                        // The in-memory deleted record gets its alerts replaced with a single
                        // Cancel before it is sent to the kitchen displays. This happens only when
                        // at least one display is configured.
                        pauseSale.alert.Clear();
                        pauseSale.alert.Add(ActionKitchenType.Cancel.Value);
                        _ea.GetEvent<ActionKitchenPauseSaleSentEvent>().Publish(pauseSale);
                    }
                    UpdatePauseSaleCount(-1);
                    PublishPauseSaleAll(responseList.ticket_id);
                    // Publish MQTT Response
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        // The acknowledgement carries only the transaction id.
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>()
                        {
                            topic = topic.Replace("request", "response"),
                            transaction_id = responseList.transaction_id,
                        });
                    }
                    else
                    {
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    }
                    // Show Notification
                    string subMessage = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : "จาก: " + responseList.device_name + "\n";
                    string subtitle = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ:" : "ชื่อบิล:";
                    // The toast uses the name carried in the incoming record, not a stored one.
                    ToastMessage(subMessage + subtitle + " " + pauseSale.name + " ลบโต๊ะเรียบร้อย!!", true, "success");
                    Analytics.TrackEvent("Restaurant", new Dictionary<string, string>
                    {
                        { "EventAction", "ReceiveOrderDelete" }
                    });
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                    Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
                }
            }
        }

        /// <summary>
        /// Unwraps a request envelope and deletes using its payload and topic, so the reply goes to
        /// the matching response topic.
        /// </summary>
        private void ReceiveRemoveTable(MQTTTRequest<PauseSale> request)
        {
            ReceiveOrderDelete(request.payload, request.topic);
        }

        /// <summary>
        /// Replaces every stored pause sale with the incoming list inside one DB transaction. An
        /// empty list just clears the table. The commit comes before the child-device event, so
        /// listeners see the new data. Any failure rolls back, so the old set stays in place.
        /// </summary>
        private async void ReceiveOrderAll(InfoResponseMQTTList<PauseSale> responseList)
        {
            IDbTransaction trans = PauseSaleHelper.Instance.GetDBTransaction();
            try
            {
                List<PauseSale> pauseSaleList = responseList.data;
                if (pauseSaleList.Count > 0)
                {
                    // Stored records are deleted before insertion, within the same transaction, so
                    // the final content is exactly the incoming list.
                    await PauseSaleHelper.Instance.DeleteAll(trans);
                    pauseSaleList.ForEach(pauseSale =>
                    {
                        // Only records with a blank name are renamed. Table 0 uses `title`. In
                        // Restaurant mode, the name comes from the `TitleTableList` entry or the
                        // table number as text, and in other modes from `title`. `name_length` is
                        // recomputed only for these records.
                        if (string.IsNullOrWhiteSpace(pauseSale.name))
                        {
                            if (pauseSale.table_no == 0)
                            {
                                pauseSale.name = pauseSale.title;
                            }
                            else if (SolveNorettings.ModeType.Equals("Restaurant"))
                            {
                                var titleTable = TitleTableList.Where(it => it.table_no == pauseSale.table_no).FirstOrDefault();
                                var nameTable = titleTable?.name ?? pauseSale.table_no.ToString();
                                pauseSale.name = nameTable;
                            }
                            else
                            {
                                pauseSale.name = pauseSale.title;
                            }
                            var nameLength = Utility.Instance.GetTitleTableNameLength(pauseSale.name);
                            pauseSale.name_length = nameLength;
                        }
                    });
                    // All records are inserted in the open transaction, and nothing is visible
                    // until `Commit` below.
                    await PauseSaleHelper.Instance.AddList(pauseSaleList, trans);
                }
                else
                {
                    await PauseSaleHelper.Instance.DeleteAll(trans);
                }
                trans.Commit();
                _ea.GetEvent<MQTTReceiveOrderAllForChildSentEvent>().Publish(responseList);
                UpdatePauseSaleCount(-1);
            }
            catch (Exception ex)
            {
                trans.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Applies a move done on another device. `data[0]` is the updated source bill and is saved
        /// by table number, and `newPauseSale` is inserted as a new record. The toast reads
        /// `from[0]` and `to[0]`, so both lists must be non-empty.
        /// </summary>
        private async void ReceiveMoveSplitForWindows(InfoResponseMQTTList<PauseSale> responseList)
        {
            WriteLogFiles(responseList, "oblarex/order/move");
            if (responseList.data.Count > 0)
            {
                try
                {
                    var previousPauseSale = responseList.data[0];
                    var newPauseSale = responseList.newPauseSale;

                    // The update is matched by table number, not by id.
                    await PauseSaleHelper.Instance.UpdateByTableNo(previousPauseSale);
                    await PauseSaleHelper.Instance.Add(newPauseSale);

                    UpdatePauseSaleCount(-1);
                    PublishPauseSaleAll(responseList.ticket_id);
                    // Show Notification
                    string subMessage = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : "จาก: " + responseList.device_name + "\n";
                    ToastMessage(subMessage + "ย้ายออเดอร์จากโต๊ะ " + responseList.from[0] + " มาโต๊ะ " + responseList.to[0] + " " + "เรียบร้อย!!", true, "success");
                    Analytics.TrackEvent("Restaurant", new Dictionary<string, string>
                    {
                        { "EventAction", "ReceiveOrderMove" }
                    });
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                    Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
                }
            }
        }

        /// <summary>
        /// Applies a split payment done on another device by saving the remaining bill from
        /// `data[0]` over the stored record with the same table number.
        /// </summary>
        private async void ReceivePaymentSplitForWindows(InfoResponseMQTTList<PauseSale> responseList)
        {
            WriteLogFiles(responseList, "oblarex/order/split");
            if (responseList.data.Count > 0)
            {
                try
                {
                    var newPauseSale = responseList.data[0];

                    await PauseSaleHelper.Instance.UpdateByTableNo(newPauseSale);

                    UpdatePauseSaleCount(-1);
                    PublishPauseSaleAll(responseList.ticket_id);
                    // Show Notification
                    string subMessage = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : "จาก: " + responseList.device_name + "\n";
                    string subtitle = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ:" : "ชื่อบิล:";
                    ToastMessage(subMessage + subtitle + " " + newPauseSale.name + " " + "แยกชำระเรียบร้อย!!", true, "success");
                    Analytics.TrackEvent("Restaurant", new Dictionary<string, string>
                    {
                        { "EventAction", "ReceiveOrderSplit" }
                    });
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                    Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
                }
            }
        }

        /// <summary>
        /// Marks the stored bill for the table in `data[0]` as waiting for payment after an invoice
        /// print. It fills in a missing name, adds WaitPayment once, saves, notifies kitchen
        /// displays and republishes the list. If no stored bill has that table number, nothing is
        /// changed and no Analytics event is sent.
        /// </summary>
        private async void ReceivePrintInvoiceForWindows(InfoResponseMQTTList<PauseSale> responseList)
        {
            WriteLogFiles(responseList, "oblarex/order/print_invoice_windows");
            if (responseList.data.Count > 0)
            {
                try
                {
                    int tableNo = -1;
                    if (responseList.data?.Count > 0)
                    {
                        var dataForGetTableNo = responseList.data[0];
                        tableNo = dataForGetTableNo.table_no;
                    }
                    // The lookup is by table number, so the stored record's own fields, not the
                    // incoming ones, are what get updated.
                    PauseSale pauseSale = await PauseSaleHelper.Instance.GetByTableNo(tableNo);
                    if (pauseSale != null)
                    {
                        if (string.IsNullOrWhiteSpace(pauseSale.name))
                        {
                            var titleTable = TitleTableList.Where(it => it.table_no == pauseSale.table_no).FirstOrDefault();
                            var nameTable = titleTable?.name ?? pauseSale.table_no.ToString();
                            // Same naming rule as the update handler: the table title or number in
                            // Restaurant mode, otherwise `title`.
                            pauseSale.name = (SolveNorettings.ModeType.Equals("Restaurant")) ? nameTable : pauseSale.title;
                        }
                        pauseSale.title = pauseSale.name;
                        var nameLength = Utility.Instance.GetTitleTableNameLength(pauseSale.name);
                        pauseSale.name_length = nameLength;
                        // The index check keeps WaitPayment from being added twice. For example,
                        // printing the invoice twice still leaves one entry.
                        var alertIndex = pauseSale.alert.ToList().FindIndex((status) => status.Equals(ActionKitchenType.WaitPayment.Value));
                        if (alertIndex < 0)
                        {
                            pauseSale.alert.Add(ActionKitchenType.WaitPayment.Value);
                        }
                        pauseSale.alert_list = Utility.Instance.SerializeObject<string>(pauseSale.alert);
                        await PauseSaleHelper.Instance.UpdateByTableNo(pauseSale);
                        if (KitchenDisplayList.Count > 0)
                        {
                            // The kitchen receives a clone whose alerts are only WaitPayment, so
                            // clearing them does not change the record that was just saved.
                            var kitchenPauseSale = ObjectCopier.Clone(pauseSale);
                            kitchenPauseSale.alert.Clear();
                            kitchenPauseSale.alert.Add(ActionKitchenType.WaitPayment.Value);
                            _ea.GetEvent<ActionKitchenPauseSaleSentEvent>().Publish(kitchenPauseSale);
                        }
                        PublishPauseSaleAll(responseList.ticket_id);

                        Analytics.TrackEvent("Restaurant", new Dictionary<string, string>
                        {
                            { "EventAction", "ReceiveOrderPrintInvoice" }
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                    Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
                }
            }
        }
    }
}
