/*
 * Applies MQTT requests from other devices to paused sales, which are stored open bills tied to
 * table numbers: moving one bill to another table, merging several tables into one, and taking a
 * split payment for part of a bill. Each handler reloads the stored paused sale through
 * PauseSaleHelper. It stops early when that sale is missing, and it also stops when the request's
 * transaction_id is already in the sale's transactionIds, so a repeated message is acknowledged
 * but not applied twice. After saving, handlers adjust the paused-sale count, broadcast the
 * paused-sale list and reply to the sender. Kitchen-display messages, printed table-change
 * tickets, toasts and analytics events follow. Exceptions are logged and shown in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Events;
using System.Linq.Expressions;
using solbeto.Events;
using solbeto.Extensions;
using Prism.Mvvm;
using solbeto.Model;
using Prism.Regions;
using solbeto.Services;
using System.DirectoryServices;
using System.Windows.Controls;
using solbeto.Helper;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Reactive.Linq;
using SkiaSharp;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Reactive;
using System.Reactive.Disposables;
using solbeto.Model.Enum;
using System.Threading.Channels;
using Weakly;
using System.Diagnostics.PerformanceData;
using Microsoft.AppCenter.Analytics;
using System.Windows.Documents;
using System.Data.Entity.Core.Metadata.Edm;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Moves the paused sale named by data[0] to the first table in responseList.to. Only
        /// data[0]'s _id is used, because the stored record is reloaded and that copy is the one
        /// changed and saved. The method is async void, so callers cannot await it; its own catch
        /// block is what handles failures.
        /// </summary>
        private async void ReceiveTableMove(InfoResponseMQTTList<PauseSale> responseList, string topic = "")
        {
            try
            {
                var pauseSaleFrom = responseList.data[0];
                // The payload's data list is emptied here, so every later publish of responseList
                // on the old-version event carries an empty data list.
                responseList.data = new List<PauseSale>();

                var oldTitleName = "";
                var pauseSale = await PauseSaleHelper.Instance.GetById(pauseSaleFrom._id, "");
                if (pauseSale == null)
                {
                    // The sender still gets a reply when the sale cannot be found: on the request
                    // topic with "request" replaced by "response" when a topic is given, otherwise
                    // through the old-version event. An error toast is then shown.
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>
                        {
                            topic = topic.Replace("request", "response"),
                            transaction_id = responseList.transaction_id
                        });
                    }
                    else
                    {
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    }
                    ToastMessage("ไม่สามารถย้ายโต๊ะได้ กรุณาลองใหม่อีกครั้ง", true, "error");
                    return;
                }

                // Duplicate delivery check. If this transaction_id was already recorded on the
                // sale, the method only acknowledges the request and returns, without moving
                // anything again. A blank transaction_id skips the check.
                if (!string.IsNullOrWhiteSpace(responseList.transaction_id) && pauseSale.transactionIds.Any(id => id.Equals(responseList.transaction_id)))
                {
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>
                        {
                            topic = topic.Replace("request", "response"),
                            transaction_id = responseList.transaction_id
                        });
                        return;    
                    }
                    _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(responseList.transaction_id))
                {
                    // The id is added before Move saves the record, so it is stored together with
                    // the move and a resent request will hit the check above.
                    pauseSale.transactionIds.Add(responseList.transaction_id);
                }

                oldTitleName = pauseSale.name;
                // Only the first target table is used, even if responseList.to holds more than
                // one.
                pauseSale.table_no = responseList.to[0];
                // The display name comes from TitleTableList and falls back to the table number as
                // text. For example, table_no 5 with no entry in that list gives "5".
                var titleTable = TitleTableList.Where(it => it.table_no == pauseSale.table_no).FirstOrDefault();
                var titleName = titleTable?.name;
                if (titleName == null)
                {
                    titleName = pauseSale.table_no.ToString();
                }
                var table = titleName;
                // In Restaurant mode the sale takes the table's name; in other modes it keeps its
                // existing title. Title is then set to match name in both cases.
                pauseSale.name = SolveNorettings.ModeType.Equals("Restaurant") ? table : pauseSale.title;
                pauseSale.title = pauseSale.name;

                // name_length is recalculated because the name may have just changed.
                var nameLength = Utility.Instance.GetTitleTableNameLength(pauseSale.name);
                pauseSale.name_length = nameLength;

                // Kitchen displays are notified only when some are configured. The Move marker is
                // added to alert at most once, alert_list is re-serialized from it, and the sale
                // is published to the kitchen before the move is saved.
                if (KitchenDisplayList.Count > 0)
                {
                    var alertMoveStatus = pauseSale.alert.Where(item => item.Equals(ActionKitchenType.Move.Value)).FirstOrDefault();
                    if (alertMoveStatus == null)
                    {
                        pauseSale.alert.Add(ActionKitchenType.Move.Value);
                        pauseSale.alert_list = Utility.Instance.SerializeObject(pauseSale.alert);
                    }
                    _ea.GetEvent<ActionKitchenPauseSaleSentEvent>().Publish(pauseSale);
                }

                // Move saves the updated table number, name and transaction ids.
                await PauseSaleHelper.Instance.Move(pauseSale, null);
                UpdatePauseSaleCount(-1);
                PublishPauseSaleAll(responseList.ticket_id);

                if (!string.IsNullOrWhiteSpace(topic))
                {
                    _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>
                    {
                        topic = topic.Replace("request", "response"),
                        transaction_id = responseList.transaction_id
                    });
                }
                else
                {
                    _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                }

                // The sender's device name becomes a prefix line in the toast, or nothing if no
                // device name is given.
                var device = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : "จาก: " + responseList.device_name + "\n";
                // The toast shows the raw numbers from from[0] and to[0], while the printed ticket
                // below uses table names.
                ToastMessage(string.Format("{0}ย้ายจากโต๊ะ {1} มาโต๊ะ {2} เรียบร้อย!!", device, responseList.from[0], responseList.to[0]), true, "success");

                // The ticket prints the old name, captured before it was overwritten, and the new
                // name.
                _ea.GetEvent<TableChangeToPrintEvent>().Publish(new TicketMessage()
                {
                    tableName = "HasMoveTable".Translate(),
                    note = "MoveTableFrom".Translate() + " " + oldTitleName + " "+ "MoveTableTo".Translate()+" " + pauseSale.name,
                    staffName = StaffData.name_on_receipt,
                    remarks = ""
                });

                Analytics.TrackEvent("Restaurant", new Dictionary<string, string> {
                    { "EventAction", "TableMove"}
                });
            }
            catch (Exception e)
            {
                // Any failure in the steps above ends here. It is logged and shown in the shop
                // dialog host; a reply to the sender is sent only if it was published before the
                // failure.
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Merges the bills of every table in responseList.from into the bill on to[0]. Products
        /// are combined line by line, customer counts are added, source bills are deleted, the
        /// receipt totals are recalculated, and the result is saved under the target's table
        /// number.
        /// </summary>
        private async void ReceiveTableMerge(InfoResponseMQTTList<PauseSale> responseList, string topic = "")
        {
            try
            {
                var pauseSaleTo = await PauseSaleHelper.Instance.GetByTableNo(responseList.to[0], "");
                // With no bill on the target table, the request is acknowledged and an error toast
                // is shown; nothing is merged.
                if (pauseSaleTo == null)
                {
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>
                        {
                            topic = topic.Replace("request", "response"),
                            transaction_id = responseList.transaction_id
                        });
                    }
                    else
                    {
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    }
                    ToastMessage("ไม่สามารถรวมโต๊ะได้ กรุณาลองใหม่อีกครั้ง", true, "error");
                    return;
                }

                // The duplicate check uses the target bill's transactionIds only.
                if (!string.IsNullOrWhiteSpace(responseList.transaction_id) && pauseSaleTo.transactionIds.Any(id => id.Equals(responseList.transaction_id)))
                {
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>
                        {
                            topic = topic.Replace("request", "response"),
                            transaction_id = responseList.transaction_id
                        });
                        return;
                    }
                    _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(responseList.transaction_id))
                {
                    pauseSaleTo.transactionIds.Add(responseList.transaction_id);
                }

                // The merge starts from the target's products and customer count, and the source
                // bills are added onto them.
                var productToList = Utility.Instance.DeserializeObjectList<Product>(pauseSaleTo.product_list);
                var customerAmount = pauseSaleTo.customer_amount;

                // All source bills are fetched in one call so they can be checked for sub tables.
                // The merge is refused if the target or any source has a non-blank sub_table_list.
                var pauseSaleFromList = await PauseSaleHelper.Instance.GetByTableNoList(responseList.from, "");
                var subTablesList = pauseSaleFromList.Where(item => !string.IsNullOrWhiteSpace(item.sub_table_list)).ToList();
                if (!string.IsNullOrWhiteSpace(pauseSaleTo.sub_table_list) || subTablesList.Count > 0)
                {
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>
                        {
                            topic = topic.Replace("request", "response"),
                            transaction_id = responseList.transaction_id
                        });
                    }
                    else
                    {
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    }

                    var tables = string.Join(", " + "RestaurantTable".Translate(), subTablesList);
                    // On refusal the sender has already been answered. A broadcast with the
                    // refusal message goes to the request's ticket_id, and an error toast is
                    // shown.
                    _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast
                    {
                        id = responseList.ticket_id,
                        message = "CannotMergeTablesWithSubTables".Translate()
                    });
                    ToastMessage("CannotMergeTablesWithSubTables".Translate() ?? "", true, "error");
                    return;
                }

               // Each source is reloaded on its own. A missing source shows an error toast and is
               // skipped, and the other sources are still merged.
               foreach (var tableNo in responseList.from)
                {
                    var pauseSaleFrom = await PauseSaleHelper.Instance.GetByTableNo(tableNo, "");
                    if (pauseSaleFrom == null)
                    {
                        ToastMessage("ไม่สามารถรวมโต๊ะได้ กรุณาลองใหม่อีกครั้ง", true, "error");
                        continue;
                    }

                    // Customer counts add up: a target with 2 and sources with 3 and 4 give 9.
                    customerAmount += pauseSaleFrom.customer_amount;
                    var productFromList = Utility.Instance.DeserializeObjectList<Product>(pauseSaleFrom.product_list);

                    productFromList.ForEach(productFrom =>
                    {
                        // FindIndexOrder looks for a matching line in the target list. On a match
                        // the quantities are added as decimals and stored back as double, so 2 +
                        // 1.5 gives 3.5. For attribute products the first SKU's stock mirrors the
                        // line quantity. Lines with no match are appended, so a later source can
                        // match a line appended from an earlier one.
                        var index = Utility.Instance.FindIndexOrder(productFrom, productToList);
                        if (index > -1)
                        {
                            decimal stock = productToList[index].stock.Addition(productFrom.stock);
                            productToList[index].stock = stock.ToDouble();

                            if (productToList[index].attribute_status)
                            {
                                if (productToList[index].sku_list?.Count > 0)
                                {
                                    productToList[index].sku_list[0].stock = productToList[index].stock;
                                }
                            }
                        }
                        else
                        {
                            productToList.Add(productFrom);
                        }
                    });
                    // Each source bill is deleted right after its products are folded into the
                    // target list.
                    await PauseSaleHelper.Instance.Delete(pauseSaleFrom, null);
                }

                pauseSaleTo.customer_amount = customerAmount;

                // Recalculates the merged bill. The target's discount coupon is restored into the
                // promotion and discount-extra lists, its merchant fee is deserialized, and raw
                // summary, summary and new paused sale are built in that order from the target and
                // the merged product list.
                var promotionList = ObjectCopier.Clone(PromotionList);
                var discountExtraList = new List<DiscountExtra>();
                var requestDataDict = new Dictionary<string, string>();
                ShopHelper.Instance.HandleRestoreDiscountCoupon(pauseSaleTo.discount_coupon, promotionList, discountExtraList, requestDataDict);
                var merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSaleTo.merchant_fee);

                var rawSummaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(pauseSaleTo, productToList, promotionList, discountExtraList, SolveNorettings, ShopSetting, false, RelationPriceParentDict, RelationPriceDict, MerchantFeeList, merchantFee);
                var summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceipt);
                var newPauseSale = ShopHelper.Instance.GetNewPauseSale(pauseSaleTo, productToList, summaryReceipt, false, null);

                // A name is filled in only when the rebuilt sale has none, using the same
                // table-name lookup and fallback as a move.
                if (string.IsNullOrWhiteSpace(newPauseSale.name))
                {
                    var titleTable = TitleTableList.Where(it => it.table_no == newPauseSale.table_no).FirstOrDefault();
                    var titleName = titleTable?.name;
                    if (titleName == null)
                    {
                        titleName = newPauseSale.table_no.ToString();
                    }
                    var table = titleName;
                    newPauseSale.name = SolveNorettings.ModeType.Equals("Restaurant") ? table : newPauseSale.title;
                }

                newPauseSale.title = newPauseSale.name;

                var nameLength = Utility.Instance.GetTitleTableNameLength(newPauseSale.name);
                newPauseSale.name_length = nameLength;

                // alert_list is serialized before the sale is saved. The Merge marker added below
                // therefore reaches only the kitchen message, not the stored alert_list.
                newPauseSale.alert_list = Utility.Instance.SerializeObject(newPauseSale.alert);
                await PauseSaleHelper.Instance.UpdateByTableNo(newPauseSale, null);
                if (KitchenDisplayList.Count > 0)
                {
                    var alertMergeStatus = newPauseSale.alert.Where(item => item.Equals(ActionKitchenType.Merge.Value)).FirstOrDefault();
                    if (alertMergeStatus == null)
                    {
                        newPauseSale.alert.Add(ActionKitchenType.Merge.Value);
                    }
                    // The kitchen message wraps the merged sale together with the source and
                    // target table numbers and this device's name and database name.
                    var dataOrder = ShopHelper.Instance.GetPauseSaleDataForMQTT(new List<PauseSale>() { newPauseSale }, responseList.from, responseList.to, SolveNorettings.DeviceName, SolveNorettings.DBName);
                    _ea.GetEvent<ActionKitchenPauseSaleMergeSentEvent>().Publish(dataOrder);
                }

                UpdatePauseSaleCount(-1);
                PublishPauseSaleAll(responseList.ticket_id);
                if (!string.IsNullOrWhiteSpace(topic))
                {
                    _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>
                    {
                        topic = topic.Replace("request", "response"),
                        transaction_id = responseList.transaction_id
                    });
                }
                else
                {
                    _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                }

                var device = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : "จาก: " + responseList.device_name + "\n";
                // The toast lists the source numbers separated by commas, for example "3, 4"
                // merged into table 7.
                ToastMessage(string.Format("{0}รวมบิลจากโต๊ะ {1} มาโต๊ะ {2} เรียบร้อย!!", device, string.Join(", ", responseList.from), responseList.to[0]), true, "success");

                // Ticket names come from the bills fetched before the merge, giving a note such as
                // "A, B -> C".
                var tableTitleList = pauseSaleFromList.Select(item => item.name).ToList();
                var tableName = string.Join(", ", tableTitleList);

                _ea.GetEvent<TableChangeToPrintEvent>().Publish(new TicketMessage()
                {
                    tableName = "HasMergeTable".Translate(),
                    note = tableName + " -> " + newPauseSale.name,
                    staffName = StaffData.name_on_receipt,
                    remarks = ""
                });

                Analytics.TrackEvent("Restaurant", new Dictionary<string, string> {
                    { "EventAction", "TableMerge"}
                });
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Unpacks the request payload and passes it to ReceiveTableMerge with the request topic,
        /// so the reply goes out on the response topic.
        /// </summary>
        private void ReceiveTableMergeAll(MQTTTRequest<PauseSale> request)
        {
            var responseList = request.payload;            
            ReceiveTableMerge(responseList, request.topic);
        }

        private void ReceivePaymentAll(MQTTTRequest<PauseSale> request)
        {
            var responseList = request.payload;
            // A null table_no becomes -1 before parsing. A non-numeric value makes int.Parse throw
            // here, before ReceiveOrderUpdateStock runs.
            var tableNo = int.Parse(request.table_no ?? "-1");
            ReceiveOrderUpdateStock(responseList, tableNo, request.topic);
        }

        /// <summary>
        /// Records a payment for part of a table's bill. It deducts the paid items from shop stock
        /// and raises out-of-stock notifications. It removes the paid quantities from the stored
        /// paused sale, then either deletes the sale or recalculates it, and replies with queue
        /// numbers. The receipt is printed if the request asks for it. Replies always go to the
        /// topic, with "request" replaced by "response".
        /// </summary>
        private async void HandleReceivePaymentSplit(InfoResponseMQTTList<PauseSale> responseList, string topic = "")
        {
            try
            {
                var transaction = responseList.transaction;
                var isPrintReceipt = responseList.print_receipt;
                var isOpenCashdrawer = responseList.open_cashdrawer;

                var notifications = new List<MQTTNotification>();

                var data = responseList.data[0];
                var pauseSaleDB = await PauseSaleHelper.Instance.GetById(data._id, "");
                // If the paused sale is missing, the sender gets a plain reply and an error toast
                // is shown; stock is left untouched.
                if (pauseSaleDB == null)
                {
                    _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>
                    {
                        topic = topic.Replace("request", "response"),
                        transaction_id = responseList.transaction_id,
                    });
                    ToastMessage("ไม่สามารถปรับปรุงข้อมูลได้ กรุณาลองใหม่อีกครั้ง", true, "error");
                    return;
                }
                // A repeated transaction is acknowledged without deducting stock a second time.
                if (!string.IsNullOrWhiteSpace(responseList.transaction_id) && pauseSaleDB.transactionIds.Any(id => id.Equals(responseList.transaction_id)))
                {
                    _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>
                    {
                        topic = topic.Replace("request", "response"),
                        transaction_id = responseList.transaction_id,
                    });
                    return;
                }

                if (!string.IsNullOrWhiteSpace(responseList.transaction_id))
                {
                    pauseSaleDB.transactionIds.Add(responseList.transaction_id);
                }

                // Shop stock is reduced for each paid order line whose _id is found in
                // BaseProductList; lines not found there are skipped.
                var orderList = transaction.order_list;
                foreach(var order in orderList)
                {
                    var index = BaseProductList.FindIndex(p => p._id.Equals(order._id));
                    if (index >= 0)
                    {
                        // Serial-numbered products: each sold serial is matched ignoring spaces
                        // and letter case, so "AB 12" matches "ab12". Each match is removed and
                        // lowers stock by 1. Unmatched serials change nothing.
                        if (order.status_serial_number)
                        {
                            foreach(var item in order.serial_numbers)
                            {
                                var snIndex = BaseProductList[index].serial_numbers.ToList().FindIndex(s =>
                                {
                                    var baseSerialNumber = s.serial_number.Replace(" ", "").ToLower();
                                    var serialNumber = item.serial_number.Replace(" ", "").ToLower();
                                    return baseSerialNumber.Equals(serialNumber);
                                });
                                if (snIndex >= 0)
                                {
                                    BaseProductList[index].serial_numbers.RemoveAt(snIndex);
                                    BaseProductList[index].stock = BaseProductList[index].stock.Subtract(1d).ToDouble();
                                }
                            }
                        }
                        else if (order.attribute_status)
                        {
                            // Attribute products adjust stock through their first SKU with the
                            // "sell" action.
                            AdjustStockBalanceForSKU(BaseProductList[index], order.sku_list[0], "sell");
                        }
                        else
                        {
                            // Plain products subtract the paid quantity directly.
                            BaseProductList[index].stock = BaseProductList[index].stock.Subtract(order.stock).ToDouble();
                        }

                        // Stock at or below zero after the deduction queues an out-of-stock
                        // notification, with a new GUID as its id and the current UTC time in
                        // milliseconds as its timestamp.
                        if (BaseProductList[index].stock <= 0)
                        {
                            var notification = new MQTTNotification {
                                id = Guid.NewGuid().ToString(),
                                ver = "1.0",
                                command = "noti",
                                category = "stock",
                                subcategory = "outOfStock",
                                title = "สต๊อกหมด",
                                subtitle = "รหัส:" + BaseProductList[index].code + " ชื่อ:" + BaseProductList[index].name,
                                detail = "-",
                                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                                read = false,
                            };
                            notifications.Add(notification);
                        }
                    }
                }

                // Notifications are saved and sent to client devices first, then loaded into this
                // screen, and only when at least one was raised.
                if (notifications.Count > 0) {
                    await SaveAndSendNotificaionToClientDevice(notifications);
                    OnLoadNotification(notifications);
                }

                // Removes the paid lines from the stored bill. Each order is round-tripped through
                // JSON into a Product so FindIndexOrder can match it, and unmatched orders are
                // skipped. Paying 2 of 3 leaves 1 on the line; paying 2 of 2 removes the line. For
                // attribute products the first SKU's stock follows the new quantity.
                var productDBList = Utility.Instance.DeserializeObjectList<Product>(pauseSaleDB.product_list);

                orderList.ForEach(order =>
                {
                    var product = Utility.Instance.DeserializeObject<Product>(Utility.Instance.SerializeObject(order));
                    var index = Utility.Instance.FindIndexOrder(product, productDBList);
                    if (index < 0)
                    {
                        return;
                    }

                    decimal stock = productDBList[index].stock.Subtract(order.stock);
                    if (stock <= decimal.Zero)
                    {
                        productDBList.RemoveAt(index);
                    }
                    else
                    {
                        productDBList[index].stock = stock.ToDouble();
                        if (productDBList[index].attribute_status)
                        {
                            if (productDBList[index].sku_list?.Count > 0)
                            {
                                productDBList[index].sku_list[0].stock = productDBList[index].stock;
                            }
                        }
                    }
                });

                // If every line has been paid, the paused sale is deleted. Otherwise its totals
                // are recalculated the same way as in a merge and it is saved by id.
                if (productDBList.Count == 0)
                {
                    await PauseSaleHelper.Instance.Delete(pauseSaleDB, null);
                }
                else
                {
                    var requestDataDict = new Dictionary<string, string>();
                    var discountExtraList = new List<DiscountExtra>();
                    var promotionList = ObjectCopier.Clone(PromotionList);
                    ShopHelper.Instance.HandleRestoreDiscountCoupon(pauseSaleDB.discount_coupon, promotionList, discountExtraList, requestDataDict);
                    var merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSaleDB.merchant_fee);

                    var rawSummaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(pauseSaleDB, productDBList, promotionList, discountExtraList, SolveNorettings, ShopSetting, false, RelationPriceParentDict, RelationPriceDict, MerchantFeeList, merchantFee);
                    var summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceipt);
                    var newPauseSale = ShopHelper.Instance.GetNewPauseSale(pauseSaleDB, productDBList, summaryReceipt, false, null);

                    await PauseSaleHelper.Instance.UpdateById(newPauseSale, null, null);

                    // If the cashier's current basket holds the same table, an alert is shown on
                    // the UI thread, the basket is cleared and the updated sale is loaded. Invoke
                    // is given an async lambda, so it returns at the first await, and the clearing
                    // and reloading run after the alert completes.
                    if (TmpPauseSale != null && TmpPauseSale.table_no == pauseSaleDB.table_no)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(async () => {
                            await Utility.Instance.ShowAlertDialogAsync("", $"โต๊ะ {pauseSaleDB.table_no} มีออเดอร์ใหม่เข้ามา ปรับปรุงออเดอร์ในตะกร้าตอนนี้", "", SHOP_DIALOG_HOST, null);

                            OnClearOrderAll("normal");
                            SetPauseSaleToOrder(newPauseSale);
                        }));
                    }
                }

                // The product list update runs on a background task. Its errors are only logged
                // and do not stop the reply or printing.
                try
                {
                    await Task.Run(() =>
                    {
                        _realmManager.UpdateProductList(transaction.order_list.ToList());
                    });
                }
                catch (Exception e)
                {
                    _logError.Error(e, e.Message);
                }

                UpdatePauseSaleCount(-1);
                PublishPauseSaleAll("");

                // When all three queue settings are on, the paused sale's own queue number is
                // reused; otherwise a new one is drawn from OnRunQueueNumber. The reply carries
                // both the receipt and the paused-sale queue numbers.
                int queueNumber = 0;
                var isUseQueuePauseSale = SolveNorettings.isEnableQueueReceipt && SolveNorettings.isUseQueuePauseSale && SolveNorettings.isEnableQueuePauseSale;
                if (isUseQueuePauseSale)
                {
                    queueNumber = pauseSaleDB.queue_number;
                }
                else
                {
                    queueNumber = await OnRunQueueNumber();
                }

                // Confirm the queue numbers being echoed back over MQTT
                // (queue_receipt=receipt, queue_pausesale=pause-sale).
                LogQueueDiag("HandleReceivePaymentSplit", $"SEND queue_receipt={queueNumber} queue_pausesale={pauseSaleDB?.queue_number ?? 0} isUseQueuePauseSale={isUseQueuePauseSale} txn={responseList.transaction_id} topic={topic}");
                _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>
                {
                    topic = topic.Replace("request", "response"),
                    transaction_id = responseList.transaction_id,
                    queue_receipt = queueNumber,
                    queue_pausesale = pauseSaleDB?.queue_number ?? 0,
                });

                // The receipt is printed only on request. The copy flag and print counter are
                // reset first, and the print logger records the number of order lines and
                // grand_total plus rounding_amount.
                if (isPrintReceipt)
                {
                    var printReceiptType = PrintReceiptType.Receipt;

                    var printReceipt = new PrintReceipt
                    {
                        id = transaction.code,
                        transaction = transaction,
                        type = printReceiptType,
                        isRunQueueNumber = false,
                        queueNumber = queueNumber,
                        isOpenCashdrawer = isOpenCashdrawer,
                    };

                    isReceiptCopied = false;
                    PrintCounter = 0;
                    PrintJobLogger logger = new PrintJobLogger(printReceipt.id, printReceipt.type.ToString());
                    logger.SetTransactionInfo(transaction.order_list != null ? transaction.order_list.Count : 0, transaction.grand_total + transaction.rounding_amount);
                    printReceipt.logger = logger;
                    await PrintReceiptOffScreenAsync(printReceipt);
                }

                var device = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : "จาก: " + responseList.device_name + "\n";
                // The success toast names the table from the stored sale, prefixed by the sender's
                // device when one is given.
                ToastMessage(device + "โต๊ะ: " + pauseSaleDB.name + " แยกชำระออเดอร์เรียบร้อย!!", true, "success");

                Analytics.TrackEvent("Restaurant", new Dictionary<string, string> {
                    { "EventAction", "SplitPaymentPauseSale"}
                });
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Unpacks the request payload and passes it to HandleReceivePaymentSplit with the request
        /// topic.
        /// </summary>
        private void ReceivePaymentSplit(MQTTTRequest<PauseSale> request)
        {
            var responseList = request.payload;
            HandleReceivePaymentSplit(responseList, request.topic);
        }
    }
}
