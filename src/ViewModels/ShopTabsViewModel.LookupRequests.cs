/*
 * MQTT request handlers for the shop tab view model: each receives a request, looks up or
 * recalculates pause-sale (held bill) data, queue numbers or kitchen-display records, and answers
 * through the Prism event aggregator _ea. Most replies go to the request topic with "request"
 * replaced by "response" and echo the request's ticket_id. Pause sales are found by table number
 * when request.table_no parses as an int, and by id otherwise. Kitchen-display handlers write
 * through a SQLite transaction that is committed at the end. Every handler catches and logs its
 * own exceptions, and most are async void, so callers never await or observe them.
 */
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Dapper;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Sentry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Entity;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Printing;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Methods
        /// <summary>
        /// Converts the first lite pause sale in the payload into a full PauseSale, using the
        /// current StaffList, MemberList, BaseProductList and ToppingList, and passes it to
        /// ReceivePrintInvoiceSplit. Only data[0] is used; any further items are ignored. If the
        /// conversion gives no PauseSale, the item names from orderListLite are shown locally and
        /// sent back to the requesting client instead. Nothing is printed in that case.
        /// </summary>
        private void HandlePrintInvoiceSplitRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            // Logging has its own try so that a request which cannot be serialized is still
            // processed. The handlers below follow the same pattern.
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception) { }

            try
            {
                // When data is null, Count() is never called and the comparison with a null result
                // is false, so the request is dropped without any reply.
                if (request.payload.data?.Count() > 0)
                {
                    var responseList = request.payload;
                    var pauseSaleMQTT = request.payload.data[0];
                    // The JSON round trip turns the PauseSaleMQTT envelope into a PauseSale-typed
                    // envelope with the same outer fields. Its data is replaced with the converted
                    // sale further down.
                    var responseListConverted = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(responseList));

                    (var pauseSale, var orderListLite) = Utility.Instance.ConvertPauseSaleLiteToPauseSale(pauseSaleMQTT, StaffList, MemberList, BaseProductList, ToppingList);
                    // A null pauseSale is the case the comment below describes: orderListLite
                    // still holds the lite items and is used to name them.
                    if (pauseSale == null)
                    {

                        // The converted envelope and topic are written to the log files before the
                        // early return, so the failed request can be inspected later.
                        WriteLogFiles(responseListConverted, request.topic);
                        //Device doesn't have that product.
                        var confirmTextMessage = orderListLite
                                .Select((value, index) => new { value, index })
                                .Aggregate("", (sum, item) => sum + $"{item.index + 1}. {item.value.name}" + "\n");

                        // The dialog call is not awaited, so the broadcast below goes out without
                        // waiting for the user to close the alert.
                        Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), $"สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n{confirmTextMessage}", "", "RootDialogHost");
                        // The same text is sent only to request.client_id, so the device that sent
                        // the order sees which items did not match.
                        _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast { id = request.client_id, message = $"สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n{confirmTextMessage}" });
                        return;
                    }

                    // Clearing the lite list on the original payload does not affect
                    // responseListConverted, because that object was built from the serialized
                    // copy earlier.
                    responseList.data = new List<PauseSaleMQTT>();
                    responseListConverted.data = new List<PauseSale>() { pauseSale };

                    // A missing table_no becomes -1. A non-numeric table_no makes int.Parse throw
                    // a FormatException; the catch below logs it and nothing is printed.
                    ReceivePrintInvoiceSplit(responseListConverted, int.Parse(request.table_no ?? "-1"), request.topic);
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Summary requests are passed straight to RequestMQTTSummaryAll. Because that method is
        /// async void, its failures never reach this catch and are handled by its own catch
        /// instead.
        /// </summary>
        private void HandleGetSummaryAllRequest(MQTTTRequest<object> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "\n");
            }
            catch (Exception) { }

            try
            {
                //Summary Pause Sales
                RequestMQTTSummaryAll(request);

            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Replies with the next queue number as a plain int. The pause-sale counter is used only
        /// when isEnableQueueReceipt, isUseQueuePauseSale and isEnableQueuePauseSale are all true.
        /// For example, if isUseQueuePauseSale is false, OnRunQueueNumber is used even when the
        /// other two flags are set.
        /// </summary>
        private async void HandleGetQueueReceiptRequest(MQTTTRequest<object> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "\n");
            }
            catch (Exception) { }

            try
            {
                int queueNumberToSend = 0;
                if (SolveNorettings.isEnableQueueReceipt && SolveNorettings.isUseQueuePauseSale && SolveNorettings.isEnableQueuePauseSale)
                {
                    var queueNo = await OnRunPauseSaleQueueNumber();
                    queueNumberToSend = queueNo;
                }
                else
                {
                    var queueNo = await OnRunQueueNumber();
                    queueNumberToSend = queueNo;
                }
                // Records the number handed out together with the requesting client, table and
                // ticket, so duplicate or skipped queue numbers can be traced.
                LogQueueDiag("HandleGetQueueReceiptRequest",
                    $"reply queue={queueNumberToSend} toClient={request.client_id} " +
                    $"table={request.table_no} ticket={request.ticket_id}");
                // string.Replace changes every occurrence of "request" in the topic, not just the
                // last path segment.
                var queueReceiptTopic = request.topic.Replace("request", "response");

                _ea.GetEvent<MQTTPublishQueueReceiptSentEvent>().Publish(new MQTTTRequestWithPlainText<int>() { topic = queueReceiptTopic, payload = queueNumberToSend });
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Same reply shape as the queue receipt handler, but it always takes the pause-sale queue
        /// counter and ignores the queue settings.
        /// </summary>
        private async void HandleGetQueuePauseSaleRequest(MQTTTRequest<object> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "\n");
            }
            catch (Exception) { }

            try
            {
                var queueNo = await OnRunPauseSaleQueueNumber();
                var queueNumberToSend = queueNo;
                LogQueueDiag("HandleGetQueuePauseSaleRequest",
                    $"reply queue={queueNumberToSend} toClient={request.client_id} " +
                    $"table={request.table_no} ticket={request.ticket_id}");
                var queueReceiptTopic = request.topic.Replace("request", "response");

                _ea.GetEvent<MQTTPublishQueueReceiptSentEvent>().Publish(new MQTTTRequestWithPlainText<int>() { topic = queueReceiptTopic, payload = queueNumberToSend });
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Finds the pause sale, recalculates its totals with the current prices, promotions and
        /// merchant fees, saves the result, and replies with the lite form. The reply always has
        /// success = 1. When nothing is found, data is empty and message explains why.
        /// </summary>
        private async void HandleGetOrderDetailRequestLiteVersion(MQTTTRequest<object> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "\n");
            }
            catch (Exception) { }

            try
            {
                // ShopSetting is loaded on first use. If loading returns null, the recalculation
                // is skipped and the reply says the shop setting is not available.
                if (ShopSetting == null)
                    ShopSetting = await _repository.LoadShopAsync();
                PauseSale pauseSale = null;
                // int.TryParse fails on null or non-numeric text, so such values are looked up as
                // an id through GetById.
                if (int.TryParse(request.table_no, out var table_no))
                {
                    // An E_MENU request with a numeric table number is refused when this device is
                    // in parent mode with dynamic QR codes. It is only logged, and pauseSale stays
                    // null, so the reply reports that no pause sale was found.
                    if (request.platform.Equals("E_MENU") && isOBLAREXParentMode() && SolveNorettings.EMenuQRCodeType.Equals("Dynamic"))
                    {
                        _log.Information($"Invalid E-Menu Request Happen - TableNo: {table_no}");
                    }
                    else
                    {
                        pauseSale = await PauseSaleHelper.Instance.GetByTableNo(table_no);
                    }
                }
                else
                {
                    pauseSale = await PauseSaleHelper.Instance.GetById(request.table_no);
                }
                List<PauseSaleMQTT> data = new List<PauseSaleMQTT>();
                if (pauseSale != null && ShopSetting != null)
                {
                    var productList = Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list);
                    var member = Utility.Instance.DeserializeObject<Member>(pauseSale.member);
                    var merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSale.merchant_fee);
                    // Refreshes the stored product lines against the current member, settings, tax
                    // mode and relation price tables before the totals are computed.
                    ShopHelper.Instance.HandleUpdateOrderList(productList, member, SolveNorettings, ShopSetting, isTaxExclusive, RelationPriceParentDict, RelationPriceDict, true);
                    // Coupon restoration works on the result of ObjectCopier.Clone and a fresh
                    // DiscountExtraList, not on PromotionList itself.
                    var PromotionListClone = ObjectCopier.Clone(PromotionList);
                    var DiscountExtraList = new List<DiscountExtra>();
                    ShopHelper.Instance.HandleRestoreDiscountCoupon(pauseSale.discount_coupon, PromotionListClone, DiscountExtraList, new Dictionary<string, string>());
                    // The chain is: raw summary, then summary receipt, then a new PauseSale
                    // carrying the recomputed totals. That sale is stored before the reply, so the
                    // requester receives the figures that were saved.
                    var rawSummaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(pauseSale, productList, PromotionListClone, DiscountExtraList, SolveNorettings, ShopSetting, false, RelationPriceParentDict, RelationPriceDict, MerchantFeeList, merchantFee);
                    var summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceipt);
                    var newPauseSale = ShopHelper.Instance.GetNewPauseSale(pauseSale, productList, summaryReceipt, true);
                    await PauseSaleHelper.Instance.UpdateById(newPauseSale);
                    var pauseSaleMQTT = Utility.Instance.ConvertPauseSaleToPauseSaleLite(newPauseSale, StaffData);
                    data.Add(pauseSaleMQTT);
                }
                // The messages are concatenated. If both lookups fail, the text is "No pause sale
                // data found. Shop setting data is not available."
                string message = "";
                if (pauseSale == null)
                {
                    message += "No pause sale data found.";
                }
                if (ShopSetting == null)
                {
                    message += " Shop setting data is not available.";
                }

                var responseList = new InfoResponseMQTTList<PauseSaleMQTT>()
                {
                    _id = "",
                    success = 1,
                    platform = "windows",
                    version = Utility.Instance.Version,
                    device_name = SolveNorettings.DeviceName,
                    data = data,
                    dbname = SolveNorettings.DBName,
                    message = message,
                    ticket_id = request.ticket_id
                };

                // The reply goes to the response topic derived from the request topic. The log
                // line below records the full outgoing response.
                var response = new MQTTTResponse<PauseSaleMQTT>()
                {
                    topic = request.topic.Replace("request", "response"),
                    payload = responseList
                };
                _ea.GetEvent<MQTTResponseSentEvent<PauseSaleMQTT>>().Publish(response);
                _log.Information(JsonConvert.SerializeObject(response) + "}\n");
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Always answers with an empty MQTTSummaryPrintQueue list; no print queue is read here. No
        /// topic is set on the reply; it is sent through its own dedicated event.
        /// </summary>
        private void HandleGetSummaryPrintQueueRequest(MQTTTRequest<object> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "\n");
            }
            catch (Exception) { }

            try
            {
                InfoResponseMQTTList<MQTTSummaryPrintQueue> responseList = new InfoResponseMQTTList<MQTTSummaryPrintQueue>()
                {
                    success = 1,
                    platform = "windows",
                    version = Utility.Instance.Version,
                    device_name = SolveNorettings.DeviceName,
                    data = new List<MQTTSummaryPrintQueue>(),
                    dbname = SolveNorettings.DBName,
                    message = "",
                    ticket_id = request.client_id //Client id
                };

                _ea.GetEvent<MQTTSummaryPrintQueueResponseSentEvent>().Publish(responseList);
                _log.Information(JsonConvert.SerializeObject(responseList) + "}\n");
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Rebuilds the stored pause sale's sub-table list from the incoming sub_table_list. For
        /// each sub-table, each product is matched to a stored product by order_id, takes the
        /// incoming stock, price and special_price, is recalculated, and contributes to that
        /// sub-table's total. If the incoming list is blank, the stored sub-table list is cleared.
        /// </summary>
        private async void HandleUpdateSubTableRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception) { }

            try
            {
                if (request.payload.data?.Count() > 0)
                {
                    string topic = request.topic;
                    var responseList = request.payload;

                    PauseSale pauseSaleCurrent, newPauseSale;
                    if (int.TryParse(request.table_no, out var table_no))
                    {
                        pauseSaleCurrent = await PauseSaleHelper.Instance.GetByTableNo(table_no);
                        // The edits are made on a clone, so pauseSaleCurrent keeps the loaded
                        // values.
                        newPauseSale = ObjectCopier.Clone(pauseSaleCurrent);
                    }
                    else
                    {
                        pauseSaleCurrent = await PauseSaleHelper.Instance.GetById(request.table_no);
                        newPauseSale = ObjectCopier.Clone(pauseSaleCurrent);
                    }
                    if (!string.IsNullOrWhiteSpace(request.payload.data[0].sub_table_list))
                    {
                        var PromotionListClone = ObjectCopier.Clone(PromotionList);
                        var member = Utility.Instance.DeserializeObject<Member>(newPauseSale.member);
                        var merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(newPauseSale.merchant_fee);
                        var DiscountExtraList = new List<DiscountExtra>();
                        var productList = Utility.Instance.DeserializeObjectList<Product>(newPauseSale.product_list);
                        List<SubTableData> SubTableList = Utility.Instance.DeserializeObjectList<SubTableData>(request.payload.data[0].sub_table_list);
                        var SubTableListNew = new List<SubTableData>();
                        foreach (SubTableData subTableData in SubTableList)
                        {
                            var productListPatch = new List<Product>();
                            foreach (Product productInSubTable in subTableData.productList)
                            {
                                // Incoming products with no matching order_id are dropped. For
                                // example, if a sub-table sends order_ids 1 and 7 but only 1 is
                                // stored, the patched list holds only product 1.
                                var productOld = productList.FirstOrDefault(x => x.order_id == productInSubTable.order_id);
                                var productNew = productOld == null ? null : ObjectCopier.Clone(productOld);

                                if (productNew != null)
                                {
                                    productNew.stock = productInSubTable.stock;
                                    productNew.price = productInSubTable.price;
                                    productNew.special_price = productInSubTable.special_price;
                                    // Each product is recalculated alone, as a one-item order
                                    // list, with the same member and settings as the whole bill.
                                    ShopHelper.Instance.HandleUpdateOrder(productNew, new List<Product> { productNew }, member, SolveNorettings, ShopSetting, isTaxExclusive, RelationPriceParentDict, RelationPriceDict);

                                    productListPatch.Add(productNew);
                                }
                            }
                            // Each sub-table total is computed from its own patched products. All
                            // sub-tables share PromotionListClone, DiscountExtraList and
                            // merchantFee, and newPauseSale is the base sale.
                            var rawSummaryReceiptSub = ShopHelper.Instance.GetRawSummaryReceipt(newPauseSale, productListPatch, PromotionListClone, DiscountExtraList, SolveNorettings, ShopSetting, false, RelationPriceParentDict, RelationPriceDict, MerchantFeeList, merchantFee);
                            var summaryReceiptSub = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceiptSub);
                            var newPauseSaleSub = ShopHelper.Instance.GetNewPauseSale(newPauseSale, productListPatch, summaryReceiptSub, false, newPauseSale);
                            // Only total comes from the recalculated sale. Table numbers and
                            // customer count are copied from the incoming sub-table.
                            SubTableListNew.Add(new SubTableData { mainTableNo = subTableData.mainTableNo, customerAmount = subTableData.customerAmount, subTableNo = subTableData.subTableNo, productList = productListPatch, total = newPauseSaleSub.total });
                        }
                        // An empty rebuilt list is stored as null, not as a serialized empty list.
                        newPauseSale.sub_table_list = SubTableListNew.Count > 0 ? Utility.Instance.SerializeObject(SubTableListNew) : null;
                    }
                    else
                    {
                        newPauseSale.sub_table_list = null;
                    }
                    // The envelope is converted before its lite data is cleared, and then it
                    // carries only the updated sale.
                    var responseListConverted = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(responseList));
                    responseList.data = new List<PauseSaleMQTT>();
                    responseListConverted.data = new List<PauseSale>() { newPauseSale };

                    // Besides the sale, the column names table_no, title and name are passed to
                    // UpdateById.
                    await PauseSaleHelper.Instance.UpdateById(newPauseSale, new List<string>() { "table_no", "title", "name" });

                    // The word used in the user messages depends on whether the shop runs in
                    // Restaurant mode.
                    string subtitle = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ" : "ชื่อบิล";

                    // If the basket open on this device (TmpPauseSale) is the same table, the user
                    // is alerted on the UI thread and the basket is reloaded from the updated
                    // sale. Dispatcher.Invoke returns at the lambda's first await, so the clear
                    // and reload run only after the dialog completes.
                    if (TmpPauseSale != null && TmpPauseSale.table_no == newPauseSale.table_no)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(async () =>
                        {
                            await Utility.Instance.ShowAlertDialogAsync($"", $"" + subtitle + " " + newPauseSale.name + " มีออเดอร์ใหม่เข้ามา ปรับปรุงออเดอร์ในตะกร้าตอนนี้", "", SHOP_DIALOG_HOST);
                            OnClearOrderAll("normal");
                            SetPauseSaleToOrder(newPauseSale);
                        }));
                    }

                    // After the save, the pause-sale count is refreshed, all pause sales are
                    // broadcast tagged with the incoming ticket_id, and an acknowledgement
                    // carrying the request's transaction_id is sent on the response topic. The
                    // device name appears in the toast only when it is given.
                    UpdatePauseSaleCount();
                    PublishPauseSaleAll(responseList.ticket_id);
                    _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>() { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id });
                    string deviceName = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : "จาก: " + responseList.device_name + " \n";
                    ToastMessage(deviceName + subtitle + " " + newPauseSale.name + " ปรับปรุงโต๊ะย่อนเรียบร้อย!!", true, "success");
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Restaurant", new Dictionary<string, string> {
                        { "EventAction", "ReceiveOrderUpdate" }
                    });
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Unlike the other handlers, the request is logged only when ReceiveUpdateTableStatus
        /// throws.
        /// </summary>
        private void HandleUpdateStatusRequest(MQTTTRequest<object> request)
        {
            try
            {
                ReceiveUpdateTableStatus(request);
            }
            catch (Exception e)
            {
                _log.Information(JsonConvert.SerializeObject(request) + "\n");
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Replies with the stored PauseSale as it is, with no recalculation or saving. Lookup is
        /// by table number or by id, as in the lite version, and data is empty when nothing is
        /// found.
        /// </summary>
        private async void RequestMQTTOrderDetailFullVersion(MQTTTRequest<object> request)
        {
            List<PauseSale> data = new List<PauseSale>();
            PauseSale pauseSale;
            if (int.TryParse(request.table_no, out var table_no))
            {
                pauseSale = await PauseSaleHelper.Instance.GetByTableNo(table_no);
            }
            else
            {
                pauseSale = await PauseSaleHelper.Instance.GetById(request.table_no);
            }
            if (pauseSale != null)
            {
                data.Add(pauseSale);
            }

            InfoResponseMQTTList<PauseSale> responseList = new InfoResponseMQTTList<PauseSale>()
            {
                _id = "",
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                data = data,
                dbname = SolveNorettings.DBName,
                message = "",
                ticket_id = request.ticket_id
            };

            _ea.GetEvent<MQTTResponseSentEvent<PauseSale>>().Publish(new MQTTTResponse<PauseSale>() { topic = request.topic.Replace("request", "response"), payload = responseList });
        }

        /// <summary>
        /// Sends every pause sale summary returned by GetSummaryAll. Unlike the other replies,
        /// platform and version are not set.
        /// </summary>
        private async void RequestMQTTSummaryAll(MQTTTRequest<object> request)
        {
            try
            {
                var responseData = await PauseSaleHelper.Instance.GetSummaryAll();

                InfoResponseMQTTList<PauseSaleForSummaryTopic> responseList = new InfoResponseMQTTList<PauseSaleForSummaryTopic>()
                {
                    _id = "",
                    success = 1,
                    device_name = SolveNorettings.DeviceName,
                    data = responseData,
                    dbname = SolveNorettings.DBName,
                    message = "",
                    ticket_id = request.ticket_id
                };

                _ea.GetEvent<MQTTResponseSentEvent<PauseSaleForSummaryTopic>>().Publish(new MQTTTResponse<PauseSaleForSummaryTopic>() { topic = request.topic.Replace("request", "response"), payload = responseList });
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Registers or refreshes a kitchen display by uuid. A known display gets its name and
        /// timestamp updated, a connected event, and, 500 ms later, its full order list. A new
        /// display is created with a single "all" category and stored, together with that category
        /// and its mapping, inside trans. Both cases then regroup displays, publish connected
        /// again, wait 500 ms and request a reload. A null uuid only commits the empty transaction.
        /// </summary>
        private async void ReceiveKitchenDisplayInitial(KitchenDisplayInitial kitchen)
        {
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                var isConnected = false;

                if (kitchen.uuid != null)
                {

                    var tmpKitchenDisplayList = await SQLiteHelper.Instance.GetKitchenDisplayFullByIdAsync(kitchen.uuid);
                    isConnected = true;
                    if (tmpKitchenDisplayList.Count > 0)
                    {
                        var tmpShow = tmpKitchenDisplayList[0];
                        tmpShow.KitchenName = kitchen.name;
                        tmpShow.timestamp = Utility.Instance.GetDateTimeCurrent();
                        // This update is called without trans, unlike the inserts in the other
                        // branch.
                        await SQLiteHelper.Instance.UpdateKitchenDisplay(tmpShow);

                        _ea.GetEvent<MQTTKitchenDisplayConnectedSentEvent>().Publish(new KitchenDisplayConnected { success = isConnected, uuid = kitchen.uuid });

                        await Task.Delay(500);

                        _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Publish(tmpKitchenDisplayList);
                    }
                    else
                    {
                        //Create a new category for all
                        var kitchenDisplay = new KitchenDisplayData() { KitchenName = kitchen.name, ShowId = kitchen.uuid, timestamp = Utility.Instance.GetDateTimeCurrent(), SpecificPrintingCatelgoies = new List<Category>() { new Category { _id = "all", name = "All".Translate(), type = "all" } }, KitchenDisplayOrderTables = new List<KitchenDisplayOrderTable>() };
                        // The new display is added to the in-memory KitchenDisplayList as well as
                        // the database, so HandleGroupShowIdForKitchenDisplay below sees it.
                        KitchenDisplayList.Add(kitchenDisplay);
                        await SQLiteHelper.Instance.AddKitchenDisplayList(new List<KitchenDisplayData> { kitchenDisplay }, trans);

                        //Add new recode
                        var categories = kitchenDisplay.SpecificPrintingCatelgoies;
                        await SQLiteHelper.Instance.AddCategoryList(categories, trans);
                        // Each category is linked to the display by using ShowId as printerId.
                        // With the single "all" category, this gives one mapping row.
                        var successList = categories.Select(category => new SpecificPrintingCategory() { printerId = kitchenDisplay.ShowId, categoryId = category._id }).ToList();
                        await SQLiteHelper.Instance.AddSpecificPrintingCategory(successList, trans);
                    }

                    HandleGroupShowIdForKitchenDisplay();
                    // A display that already existed receives this connected event a second time,
                    // after the one sent in its branch.
                    _ea.GetEvent<MQTTKitchenDisplayConnectedSentEvent>().Publish(new KitchenDisplayConnected { success = isConnected, uuid = kitchen.uuid });

                    await Task.Delay(500);

                    _ea.GetEvent<MQTTReceiveKitchenDisplayReloadSentEvent>().Publish();
                }

                trans.Commit();
            }
            catch (Exception e)
            {
                // On failure, the transaction is rolled back and the display is told the
                // connection did not succeed.
                trans.TryRollback(_logError);
                _logError.Error(e, e.Message);
                _ea.GetEvent<MQTTKitchenDisplayConnectedSentEvent>().Publish(new KitchenDisplayConnected { success = false, uuid = kitchen.uuid });
            }
        }

        /// <summary>
        /// Refreshes the stored timestamp of the kitchen display matching uuid, inside trans. After
        /// the commit it always replies success = true, even when uuid is null or no display
        /// matches. If an exception occurs, it is only logged and no reply is published.
        /// </summary>
        private async void ReceiveKitchenDisplayTestLink(KitchenDisplayInitial kitchen)
        {
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                if (kitchen.uuid != null)
                {
                    var tmpKitchenDisplayList = await SQLiteHelper.Instance.GetKitchenDisplayForTestLink(kitchen.uuid);

                    if (tmpKitchenDisplayList.Count > 0)
                    {
                        var tmpShow = tmpKitchenDisplayList[0];
                        tmpShow.timestamp = Utility.Instance.GetDateTimeCurrent();
                        await SQLiteHelper.Instance.UpdateKitchenDisplay(tmpShow, trans);
                    }
                }
                trans.Commit();
                _ea.GetEvent<MQTTKitchenDisplayTestLinkSentEvent>().Publish(new KitchenDisplayConnected { success = true, uuid = kitchen.uuid });
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }
        #endregion
    }
}
