/*
 * Applies an order update received over MQTT to a stored paused sale (a held bill).
 * HandleReceiveOrderUpdateAllAsync first fills in a missing bill name according to the shop mode.
 * It then ignores transaction ids it has already applied, merges the incoming bill with the stored
 * record, recomputes prices and totals, queues kitchen printing and display work, saves, and
 * refreshes the open cart. It answers the sender through the event aggregator, either on a
 * response topic or through the older-version event. A bill with no stored record is passed to
 * HandleReceiveOrderAddAsync. ReceiveOrderUpdateItem forwards non-empty item updates to a separate
 * handler.
 */
using solbeto.Model;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using solbeto.Events;
using solbeto.Helper;
using System.Threading.Tasks;
using solbeto.Extensions;
using solbeto.Model.Enum;
using Microsoft.AppCenter.Analytics;
namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Any exception, including one from an empty data list or a null title, ends in the catch
        /// block below: it is logged and shown in a dialog, and the sender gets no acknowledgement.
        /// </summary>
        private async Task HandleReceiveOrderUpdateAllAsync(InfoResponseMQTTList<PauseSale> responseList, string action, string showId = "", string topic = "", string orderTableId = "", bool showToast = true)
        {
            try
            {
                // Only the first element of the response is used.
                PauseSale pauseSaleClient = responseList.data[0];
                if (string.IsNullOrWhiteSpace(pauseSaleClient.name))
                {
                    if (SolveNorettings.ModeType.Equals("Restaurant"))
                    {
                        // The table's display name is used when TitleTableList has the table;
                        // otherwise the number is used, so table_no 5 with no entry becomes "5".
                        string title = TitleTableList.Where(it => it.table_no == pauseSaleClient.table_no)
                        .FirstOrDefault()?.name ?? pauseSaleClient.table_no.ToString();
                        pauseSaleClient.name = $"{title}";
                        pauseSaleClient.title = pauseSaleClient.name;
                    }
                    else if (SolveNorettings.ModeType.Equals("Common"))
                    {
                        // Both suspend labels are stripped, so "Suspend 12" leaves "12". When the
                        // rest is numeric, the name comes from GetPauseSaleNumber padded to four
                        // digits, so 7 becomes "0007". When it is not numeric, the title is kept
                        // as the name.
                        string result = pauseSaleClient.title.Replace("จอง", "").Replace("Suspend", "").Trim();
                        bool isNumber = int.TryParse(result, out int pauseSaleNumber);
                        if (isNumber)
                        {
                            int pauseSaleNumberDB = await Utility.Instance.GetPauseSaleNumber();
                            pauseSaleClient.name = $"{pauseSaleNumberDB:D4}";
                            pauseSaleClient.title = pauseSaleClient.name;
                        }
                        else
                        {
                            pauseSaleClient.name = pauseSaleClient.title;
                        }
                    }
                    else
                    {
                        pauseSaleClient.name = pauseSaleClient.title;
                    }
                }
                // Title is set to name on every path, including bills that arrived already named.
                pauseSaleClient.title = pauseSaleClient.name;
                int name_length = Utility.Instance.GetTitleTableNameLength(pauseSaleClient.name);
                pauseSaleClient.name_length = name_length;
                PauseSale pauseSaleDB = await PauseSaleHelper.Instance.GetById(pauseSaleClient._id);
                // A transaction id already stored on the record means this update was applied
                // before. It is acknowledged again and not reapplied. The reply topic swaps
                // "request" for "response", so "x/request" becomes "x/response".
                if (pauseSaleDB != null && !string.IsNullOrWhiteSpace(responseList.transaction_id) && pauseSaleDB.transactionIds.Any(id => id.Equals(responseList.transaction_id)))
                {
                    if (!string.IsNullOrWhiteSpace(topic))
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>() { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id });
                    else
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    return;
                }
                if (pauseSaleDB != null)
                {
                    // The id is added to the incoming record's list. The duplicate check above
                    // looks for it in the stored record's list.
                    if (!string.IsNullOrWhiteSpace(responseList.transaction_id))
                        pauseSaleClient.transactionIds.Add(responseList.transaction_id);
                    MerchantFeeData merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSaleClient.merchant_fee);
                    List<Product> newOrderList = Utility.Instance.DeserializeObjectList<Product>(pauseSaleClient.product_list);
                    List<Product> lastOrderList = Utility.Instance.DeserializeObjectList<Product>(pauseSaleDB.product_list);
                    // The stored alerts are taken before the new record is built, because they are
                    // merged back further down.
                    IList<string> alertList = pauseSaleDB.alert;
                    Member member = Utility.Instance.DeserializeObject<Member>(pauseSaleClient.member);

                    // คำนวณสินค้า
                    ShopHelper.Instance.HandleUpdateOrderList(newOrderList, member, SolveNorettings, ShopSetting, isTaxExclusive, RelationPriceParentDict, RelationPriceDict, true);

                    // The stored increment_number and createAt are carried over, so an update
                    // keeps the bill's original sequence and creation time.
                    pauseSaleClient.increment_number = pauseSaleDB.increment_number;
                    pauseSaleClient.createAt = pauseSaleDB.createAt;

                    // This difference between the new and stored product lists drives queue
                    // numbering, kitchen printing and the kitchen display. An empty difference
                    // skips all three.
                    List<Product> orderUpdateList = ShopHelper.Instance.GetDifferentOrderPauseSale(newOrderList, lastOrderList);
                    List<Product> textDecorationList = orderUpdateList.Where(item => item.is_text_decoration).ToList();
                    // Text-decoration changes are refused when the stored bill has sub tables. The
                    // sender is still acknowledged, a broadcast goes to the ticket id, an error
                    // toast is shown, and nothing is saved.
                    if (textDecorationList.Count > 0 && !string.IsNullOrWhiteSpace(pauseSaleDB.sub_table_list))
                    {
                        if (!string.IsNullOrWhiteSpace(topic))
                            _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>() { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id });
                        else
                            _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                        _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast() { id = responseList.ticket_id, message = "ไม่สามารถปรับปรุงออเดอร์ได้ เนื่องจากมีโต๊ะย่อย" });
                        ToastMessage("ไม่สามารถปรับปรุงออเดอร์ได้ เนื่องจากมีโต๊ะย่อย", true, "error");
                        return;
                    }

                    // A queue number is drawn only when queueing is enabled and at least one
                    // product changed.
                    if (SolveNorettings.isEnableQueuePauseSale && orderUpdateList.Count > 0)
                    {
                        int queueNumber = await OnRunPauseSaleQueueNumber();
                        pauseSaleClient.queue_number = queueNumber;
                    }

                    // The coupon state is rebuilt into a clone of PromotionList and a fresh
                    // discount list. These are passed with the recomputed products to
                    // GetRawSummaryReceipt.
                    List<Promotion> promotionSetupList = ObjectCopier.Clone(PromotionList);
                    List<DiscountExtra> discountExtraSetupList = new List<DiscountExtra>();
                    ShopHelper.Instance.HandleRestoreDiscountCoupon(pauseSaleClient.discount_coupon, promotionSetupList, discountExtraSetupList, new Dictionary<string, string>());
                    RawSummaryReceipt summaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(
                    pauseSaleClient,
                    newOrderList,
                    promotionSetupList,
                    discountExtraSetupList,
                    SolveNorettings,
                    ShopSetting,
                    false,
                    RelationPriceParentDict,
                    RelationPriceDict,
                    MerchantFeeList,
                    merchantFee);

                    SummaryReceipt receipt = ShopHelper.Instance.GetSummaryReceipt(summaryReceipt);

                    // pauseSaleDB is passed so the new record is built against the stored one.
                    PauseSale newPauseSale = ShopHelper.Instance.GetNewPauseSale(
                   pauseSale: pauseSaleClient,
                   productToList: newOrderList,
                   summaryReceipt: receipt,
                   ignoreIncrement: false,
                   pauseSaleDB: pauseSaleDB);

                    if (orderUpdateList.Count > 0)
                    {
                        // The print job key joins ticket and device, for example "T1_POS2".
                        if (responseList.print_order)
                            AddQueuePrinterList(newPauseSale, orderUpdateList, $"{responseList.ticket_id}_{responseList.device_name}", PrintPauseSaleType.Kitchen, false, false, false, null);
                        // Kitchen entries are queued only when kitchen displays exist. Enabling
                        // the timer lets the queued entries be processed.
                        if (KitchenDisplayList.Count > 0)
                        {
                            KitchenPauseSales.Add(new KitchenPauseSale
                            {
                                _id = orderTableId,
                                orders = orderUpdateList,
                                currentPauseSale = newPauseSale,
                                action = action,
                                showId = showId,
                                queue = $"{pauseSaleClient.queue_number}"
                            });
                            timerKitchenPauseSale.IsEnabled = true;
                        }
                    }

                    // An emptied order gets the single Cancel alert unless Cancel is already
                    // present. In that case the existing alerts stay.
                    if (newOrderList.Count == 0)
                    {
                        string cancelStatus = newPauseSale.alert.ToList().Find(status => status.Equals(ActionKitchenType.Cancel.Value));
                        if (cancelStatus == null)
                        {
                            newPauseSale.alert.Clear();
                            newPauseSale.alert.Add(ActionKitchenType.Cancel.Value);
                        }
                    }
                    else
                    {
                        // A non-empty order keeps the stored alerts minus WaitPayment, so [New,
                        // WaitPayment] becomes [New].
                        newPauseSale.alert.Clear();
                        alertList.Where(item => !item.Equals(ActionKitchenType.WaitPayment.Value)).ToList().ForEach(item => newPauseSale.alert.Add(item));
                    }

                    // alert_list is serialized from alert before saving, so the two fields match.
                    newPauseSale.alert_list = Utility.Instance.SerializeObject(newPauseSale.alert);
                    await PauseSaleHelper.Instance.UpdateById(newPauseSale, new List<string> { "table_no", "title", "name" }, null);

                    // When the cart on screen shows this same table, the dialog and the cart
                    // reload run on the UI thread. Because the lambda is async, Invoke returns
                    // before the dialog is closed. The message uses the stored bill's name.
                    if (TmpPauseSale != null && TmpPauseSale.table_no == pauseSaleClient.table_no)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(async () =>
                        {
                            string title = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ" : "ชื่อบิล";
                            await Utility.Instance.ShowAlertDialogAsync("", $"{title} {pauseSaleDB.name} มีออเดอร์ใหม่เข้ามา ปรับปรุงออเดอร์ในตะกร้าตอนนี้", "", SHOP_DIALOG_HOST);
                            OnClearOrderAll("normal");
                            SetPauseSaleToOrder(newPauseSale);
                        }));
                    }
                    UpdatePauseSaleCount(-1);
                    PublishPauseSaleAll(responseList.ticket_id);

                    // The response carries the queue number, or 0 when none was assigned.
                    // Old-version clients get the original response list back instead.
                    if (!string.IsNullOrWhiteSpace(topic))
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>() { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id, queue_pausesale = pauseSaleClient?.queue_number ?? 0 });
                    else
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);

                    if (showToast)
                    {
                        // A "from" line is added only when a device name was sent.
                        string device = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : "จาก: " + responseList.device_name + " \n";
                        string title = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ:" : "ชื่อบิล:";
                        ToastMessage($"{device}{title} {newPauseSale.name} ปรับปรุงออเดอร์เรียบร้อย!!", true, "success");
                    }
                }
                else
                {
                    // An id with no stored record is treated as a new order, and the whole
                    // response is passed on.
                    HandleReceiveOrderAddAsync(responseList);
                }

                // This is reached after either branch, but not after the early returns for
                // duplicates or refused updates.
                Analytics.TrackEvent("Restaurant", new Dictionary<string, string>
                {
                    { "EventAction", "ReceiveOrderUpdate" },
                });
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Empty data is ignored. Otherwise the update is forwarded without awaiting, tagged with
        /// the Update action value.
        /// </summary>
        private void ReceiveOrderUpdateItem(InfoResponseMQTTList<PauseSale> responseList, string topic = "")
        {
            if (responseList.data.Count > 0)
            {
                HandleReceiveOrderUpdateItemAsync(responseList, ActionKitchenType.Update.Value, topic);
            }
        }
    }
}
