using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Receive order (add / update all)
        /// <summary>
        /// A new order from a client device. Empty data is ignored because the handler reads
        /// data[0].
        /// </summary>
        private void ReceiveOrderAdd(InfoResponseMQTTList<PauseSale> responseList, string topic = "")
        {
            if (responseList.data.Count > 0)
            {
                HandleReceiveOrderAddAsync(responseList, topic);
            }
        }

        /// <summary>
        /// A whole-bill update from a client device. Empty data is ignored because the handler
        /// reads data[0]. The kitchen entry is keyed by the message's _id, as in the item update.
        /// </summary>
        private void ReceiveOrderUpdateAll(InfoResponseMQTTList<PauseSale> responseList, string topic = "")
        {
            if (responseList.data.Count > 0)
            {
                HandleReceiveOrderUpdateAllAsync(responseList, ActionKitchenType.Update.Value, "", topic, responseList._id);
            }
        }

        /// <summary>
        /// Stores the first entry of data as a new held bill with its items priced, prints and
        /// sends them to the kitchen, and replies. When a bill with that _id (or that table
        /// number) is already stored, the items go to the update path instead, so no second bill
        /// is made for it. Any failure is logged and shown in an error dialog.
        /// </summary>
        private async Task HandleReceiveOrderAddAsync(InfoResponseMQTTList<PauseSale> responseList, string topic = "")
        {
            try
            {
                PauseSale pauseSaleClient = responseList.data[0];
                PauseSale pauseSaleDB = await PauseSaleHelper.Instance.GetById(pauseSaleClient._id);
                if (pauseSaleDB == null && pauseSaleClient.table_no > 0)
                {
                    pauseSaleDB = await PauseSaleHelper.Instance.GetByTableNo(pauseSaleClient.table_no, responseList.transaction_id);
                }
                if (pauseSaleDB != null)
                {
                    // The update path also answers a repeated transaction_id without changing
                    // anything.
                    await HandleReceiveOrderUpdateItemAsync(responseList, ActionKitchenType.Update.Value, topic, pauseSaleDB._id);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(responseList.transaction_id))
                {
                    pauseSaleClient.transactionIds.Add(responseList.transaction_id);
                }

                // Name as in the update path: the table title in Restaurant mode, a fresh bill
                // number for a numbered bill in Common mode, otherwise the bill title.
                if (string.IsNullOrWhiteSpace(pauseSaleClient.name))
                {
                    if (SolveNorettings.ModeType.Equals("Restaurant"))
                    {
                        pauseSaleClient.name = TitleTableList.Where(it => it.table_no == pauseSaleClient.table_no).FirstOrDefault()?.name ?? pauseSaleClient.table_no.ToString();
                    }
                    else if (SolveNorettings.ModeType.Equals("Common") && int.TryParse((pauseSaleClient.title ?? "").Replace("จอง", "").Replace("Suspend", "").Trim(), out int _))
                    {
                        int pauseSaleNumberDB = await Utility.Instance.GetPauseSaleNumber();
                        pauseSaleClient.name = $"{pauseSaleNumberDB:D4}";
                    }
                    else
                    {
                        pauseSaleClient.name = pauseSaleClient.title;
                    }
                }
                pauseSaleClient.title = pauseSaleClient.name;
                pauseSaleClient.name_length = Utility.Instance.GetTitleTableNameLength(pauseSaleClient.name);

                if (string.IsNullOrWhiteSpace(pauseSaleClient.timestamp_android))
                {
                    pauseSaleClient.timestamp_android = Utility.Instance.GetDateTimeCurrentForAndroid();
                }
                if (string.IsNullOrWhiteSpace(pauseSaleClient.createAt))
                {
                    pauseSaleClient.createAt = Utility.Instance.GetDateTimeCurrent();
                }
                // A new bill starts its count here; GetNewPauseSale below makes it 1.
                pauseSaleClient.increment_number = 0;

                // HandleUpdateOrderList also fills blank topping or quick-sale codes from order_id
                // and an unset price or cost before update from the current value.
                List<Product> newOrderList = Utility.Instance.DeserializeObjectList<Product>(pauseSaleClient.product_list);
                Member member = Utility.Instance.DeserializeObject<Member>(pauseSaleClient.member);
                MerchantFeeData merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSaleClient.merchant_fee);
                ShopHelper.Instance.HandleUpdateOrderList(newOrderList, member, SolveNorettings, ShopSetting, isTaxExclusive, RelationPriceParentDict, RelationPriceDict);

                // A queue number is drawn only when queuing is on and the order has items;
                // otherwise the device's number is kept.
                if (SolveNorettings.isEnableQueuePauseSale && newOrderList.Count > 0)
                {
                    pauseSaleClient.queue_number = await OnRunPauseSaleQueueNumber();
                }
                if (string.IsNullOrWhiteSpace(pauseSaleClient.note))
                {
                    pauseSaleClient.note = TemplatePauseSale.quick_note_one.value;
                }

                RawSummaryReceipt rawSummaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(pauseSaleClient, newOrderList, PromotionList, new List<DiscountExtra>(), SolveNorettings, ShopSetting, false, RelationPriceParentDict, RelationPriceDict, MerchantFeeList, merchantFee);
                SummaryReceipt summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceipt);
                PauseSale newPauseSale = ShopHelper.Instance.GetNewPauseSale(pauseSaleClient, newOrderList, summaryReceipt, false);

                if (newOrderList.Count > 0)
                {
                    if (responseList.print_order)
                    {
                        AddQueuePrinterList(newPauseSale, newOrderList, responseList.ticket_id + "_" + responseList.device_name, PrintPauseSaleType.Kitchen);
                    }
                    if (KitchenDisplayList.Count > 0)
                    {
                        // A new bill: the kitchen rows are built from scratch (None).
                        KitchenPauseSales.Add(new KitchenPauseSale()
                        {
                            _id = responseList._id,
                            orders = newOrderList,
                            currentPauseSale = newPauseSale,
                            action = ActionKitchenType.None.Value,
                            queue = $"{pauseSaleClient.queue_number}"
                        });
                        timerKitchenPauseSale.IsEnabled = true;
                    }
                }

                await PauseSaleHelper.Instance.Add(newPauseSale);
                UpdatePauseSaleCount(-1);
                PublishPauseSaleAll(responseList.ticket_id);

                if (!string.IsNullOrWhiteSpace(topic))
                {
                    _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>()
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

                string subMessage = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : "จาก: " + responseList.device_name + " \n";
                string subtitle = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ:" : "ชื่อบิล:";
                ToastMessage(subMessage + subtitle + " " + newPauseSale.name + " เพิ่มออเดอร์เรียบร้อย!!", true, "success");
                Analytics.TrackEvent("Restaurant", new Dictionary<string, string>
                {
                    { "EventAction", Actions.ReceiveOrderAdd }
                });
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }
        #endregion

        #region Web API
        /// <summary>
        /// Answers one request to the web API with this till's state as JSON: platform, version,
        /// device, shop database and shop name, and the number of held bills. HEAD gets the
        /// headers only. A failure is logged and answered with 500.
        /// </summary>
        private async Task ProcessRequest(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                _log.Information($"Web API: {context.Request.HttpMethod} {context.Request.Url}");
                var status = new
                {
                    success = 1,
                    platform = "windows",
                    version = Utility.Instance.Version,
                    device_name = SolveNorettings?.DeviceName,
                    dbname = SolveNorettings?.DBName,
                    shop = ShopSetting?.name,
                    pause_sale_count = PauseSaleCount
                };
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(status));
                response.StatusCode = 200;
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = body.Length;
                if (context.Request.HttpMethod != "HEAD")
                {
                    await response.OutputStream.WriteAsync(body, 0, body.Length);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                try { response.StatusCode = 500; } catch (Exception) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Stops the listener that StartWebAPI opened and ends its request loop.
        /// </summary>
        private void StopWebAPI()
        {
            try
            {
                _cancellationTokenSource?.Cancel();
                _httpListener?.Stop();
                _httpListener?.Close();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }
        #endregion

        #region Notifications and badges
        private List<MQTTNotification> _notificationList;
        /// <summary>
        /// The notification inbox as loaded from the cache. Setting it shows the first
        /// LIMIT_DISPLAY entries and counts the unread ones among them, as OnLoadNotification
        /// does; a missing list counts as empty.
        /// </summary>
        private List<MQTTNotification> notificationList
        {
            get { return _notificationList; }
            set
            {
                _notificationList = value ?? new List<MQTTNotification>();
                MQTTNotificationList = new ObservableCollection<MQTTNotification>(_notificationList.Take(LIMIT_DISPLAY));
                MQTTNotificationListCount = MQTTNotificationList.ToList().FindAll(item => !item.read).Count;
            }
        }

        /// <summary>
        /// Refreshes the stored counts shown as badges beside the cart: held bills and
        /// transactions still waiting to be sent.
        /// </summary>
        private void SetBadgeCart()
        {
            UpdatePauseSaleCount();
            UpdateTransactionOfflineCount();
        }
        #endregion
    }
}
