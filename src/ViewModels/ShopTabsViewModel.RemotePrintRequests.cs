/*
 * Turns remote print requests, which arrive as payloads carrying a table number or a topic, into
 * local print jobs for kitchen tickets and bill invoices. Every handler loads the stored paused
 * sale for the table through PauseSaleHelper, fills in a display name, and hands the sale and its
 * product list to AddQueuePrinterList. The invoice handlers can attach a PromptPay QR bitmap,
 * which is created first and then queued on the UI dispatcher. Most handlers then show a toast,
 * answer the sender on the request topic with "request" replaced by "response" (or through an
 * older-format event when no topic is given), and record an analytics event.
 */
using solbeto.Helper;
using solbeto.Model;
using System;
using System.Collections.Generic;
using System.Printing;
using solbeto.Model.Enum;
using System.Threading.Tasks;
using Sentry;
using Microsoft.AppCenter.Analytics;
using solbeto.Events;
using QRCoder;
using System.Windows;
using System.Linq;
using solbeto.Extensions;
using Prism.Mvvm;
using Prism.Regions;
using Dapper;
using System.Data;
using System.Diagnostics.Tracing;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using Prism.Events;
using solbeto.Views;
using Serilog;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Queues a kitchen ticket for one table. An explicit tableNo of zero or more wins;
        /// otherwise the first payload item's table_no is used, and with neither the lookup uses
        /// -1. For example, tableNo -1 and data[0].table_no 5 load table 5. If no paused sale
        /// exists for that table, nothing is printed, no toast is shown and no response is sent.
        /// Because the method is async void, callers cannot await it, so every failure is logged
        /// and shown in a dialog here.
        /// </summary>
        private async void ReceiveOrderPrint(InfoResponseMQTTList<PauseSale> responseList, int tableNo = -1, string topic = "")
        {
            try
            {
                var receiveTableNo = -1;

                if (tableNo > -1)
                {
                    receiveTableNo = tableNo;
                }
                else if (responseList.data?.Count > 0)
                {
                    var first = responseList.data[0];
                    receiveTableNo = first.table_no;
                }
                var pauseSale = await PauseSaleHelper.Instance.GetByTableNo(receiveTableNo);
                if (pauseSale != null)
                {
                    // A blank name is filled before printing. In Restaurant mode it takes the
                    // TitleTableList name for the table, or the table number as text when none
                    // matches. In other modes it copies the existing title.
                    if (string.IsNullOrWhiteSpace(pauseSale.name))
                    {
                        var itemTitle = TitleTableList.Where(it => it.table_no == pauseSale.table_no).FirstOrDefault();
                        var tmpStr = itemTitle?.name ?? pauseSale.table_no.ToString();
                        pauseSale.name = SolveNorettings.ModeType.Equals("Restaurant") ? tmpStr : pauseSale.title;
                    }
                    // Title and name_length are set from the resolved name. This happens on the
                    // in-memory object only, since this handler never writes the sale back.
                    pauseSale.title = pauseSale.name;
                    var max_length = Utility.Instance.GetTitleTableNameLength(pauseSale.name);
                    pauseSale.name_length = max_length;

                    var orderList = Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list);
                    // The job identifier is ticket_id, an underscore and device_name. For example,
                    // ticket 42 from device Bar gives "42_Bar".
                    AddQueuePrinterList(pauseSale, orderList, responseList.ticket_id + "_" + responseList.device_name, PrintPauseSaleType.Kitchen);

                    // The toast begins with a sender line only when a device name is present. Its
                    // table or bill prefix depends on whether ModeType is Restaurant.
                    var deviceName = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : $"จาก: { responseList.device_name } \n";
                    var startWord = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ:" : "ชื่อบิล:";

                    ToastMessage(deviceName + startWord + " " + pauseSale.name + " พิมพ์ใบห้องครัว!!");
                    // Requests that came with a topic get an MQTT response on the matching
                    // response topic with the same transaction_id. For example,
                    // "x/print/kitchen/request" becomes "x/print/kitchen/response". Topicless
                    // requests are answered by republishing the whole responseList through the
                    // old-version event.
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object> { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id });
                    }
                    else
                    {
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    }
                    Analytics.TrackEvent("Restaurant", new Dictionary<string, string> { { "EventAction", "ReceiveOrderPrint" } });
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Passes -1 as the table number, so the table always comes from the first payload item.
        /// </summary>
        private void ReceivePrintKitchen(MQTTTRequest<PauseSale> request)
        {
            ReceiveOrderPrint(request.payload, -1, request.topic);
        }

        /// <summary>
        /// Marks each given sale as waiting for payment and queues a cashier invoice for it, one
        /// sale at a time. The database updates share one transaction that is committed only after
        /// the loop finishes. If any sale fails, the transaction is rolled back and an error dialog
        /// is shown. Print jobs and events already issued for earlier sales are not withdrawn by
        /// the rollback.
        /// </summary>
        private async void ReceiptPrintInvoiceMultiple(IEnumerable<PauseSale> pauseSales)
        {
            var trans = PauseSaleHelper.Instance.GetDBTransaction();
            try
            {
                for (int i = 0; i < pauseSales.Count(); i++)
                {
                    var pauseSale = pauseSales.ToList()[i];
                    // WaitPayment is added only when absent, so repeated invoice prints never
                    // duplicate the status. alert_list is reserialized afterwards so the stored
                    // column matches the alert collection.
                    var indexWaitPayment = pauseSale.alert.ToList().FindIndex(status => status.Equals(ActionKitchenType.WaitPayment.Value));
                    if (indexWaitPayment < 0)
                    {
                        pauseSale.alert.Add(ActionKitchenType.WaitPayment.Value);
                    }
                    pauseSale.alert_list = Utility.Instance.SerializeObject(pauseSale.alert);
                    await PauseSaleHelper.Instance.UpdateByTableNo(pauseSale, trans);

                    var orderList = Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list);
                    AddQueuePrinterList(pauseSale, orderList, "", PrintPauseSaleType.Cashier, true, true);
                    // Kitchen displays receive a clone whose alerts are reduced to WaitPayment
                    // alone. Nothing is sent when no kitchen display is registered.
                    if (KitchenDisplayList.Count > 0)
                    {
                        var updatePauseSale = pauseSale.Clone();
                        updatePauseSale.alert.Clear();
                        updatePauseSale.alert.Add(ActionKitchenType.WaitPayment.Value);
                        _ea.GetEvent<ActionKitchenPauseSaleSentEvent>().Publish(updatePauseSale);
                    }
                    // The half-second pause spaces out successive print jobs. The success event
                    // then carries a 1-based running count, so three sales publish 1, 2 and 3.
                    await Task.Delay(500);
                    _ea.GetEvent<PrintInvoiceMultipleSuccessSentEvent>().Publish(i + 1);
                }
                // The refreshed paused-sale list is published only after the commit, so listeners
                // see the state that was saved.
                trans.Commit();
                PublishPauseSaleAll();
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                trans.TryRollback(_logError);
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Prints an invoice for one sub-table of a table. The sub-table number is taken from the
        /// topic and the table from tableNo or the first payload item. The total is priced from
        /// that sub-table's own products with the table's coupons and merchant fee. The resulting
        /// sale is never saved, so the stored table record stays unchanged.
        /// </summary>
        private async void ReceivePrintSubTableInvoice(InfoResponseMQTTList<PauseSale> responseList, int tableNo = -1, string topic = "")
        {
            try
            {
                var receiveTableNo = -1;

                // Extract the subTableNo from the topic
                var match = Regex.Match(topic, @"print/invoice/subtable/([^/]+)/request");
                // A topic that does not match the sub-table pattern gets an error toast and
                // returns early. No print job and no MQTT response are produced in that case.
                if (!match.Success)
                {
                    // Handle invalid topic
                    ToastMessage("หัวข้อ MQTT ไม่ถูกต้องสำหรับการพิมพ์ใบแจ้งยอดโต๊ะย่อย", true, "error");
                    return;
                }

                // For example, "print/invoice/subtable/3/request" yields 3. A non-numeric segment
                // makes int.Parse throw, which ends in the error dialog below.
                int subTableNo = int.Parse(match.Groups[1].Value);

                if (tableNo > -1)
                {
                    receiveTableNo = tableNo;
                }
                else if (responseList.data?.Count > 0)
                {
                    var first = responseList.data[0];
                    receiveTableNo = first.table_no;
                }
                var pauseSale = await PauseSaleHelper.Instance.GetByTableNo(receiveTableNo);

                // Find the specific subTable
                MerchantFeeData merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSale.merchant_fee);
                var subTables = Utility.Instance.DeserializeObjectList<SubTableData>(pauseSale.sub_table_list);

                var selectedSubTable = subTables.Where(st => st.subTableNo == subTableNo).FirstOrDefault();

                var itemTitle = TitleTableList.Where(it => it.table_no == pauseSale.table_no).FirstOrDefault();
                var tmpStr = itemTitle?.name ?? pauseSale.table_no.ToString();
                // The printed name joins the table title, or the table number, with the sub-table
                // number. For example, a table titled A1 with sub-table 3 prints "A1 / 3".
                pauseSale.name = $"{tmpStr} / {selectedSubTable.subTableNo}";

                // Promotions are cloned and the discount collections start empty, so that
                // restoring the stored coupons fills per-request copies. The shared PromotionList
                // is left alone.
                List<Promotion> promotions = PromotionList.Clone();
                List<DiscountExtra> discountExtraList = new List<DiscountExtra>();
                Dictionary<string, string> discountCodeMapName = new Dictionary<string, string>();
                ShopHelper.Instance.HandleRestoreDiscountCoupon(pauseSale.discount_coupon, promotions, discountExtraList, discountCodeMapName);

                // Only selectedSubTable.productList is priced, so the summary covers that
                // sub-table's items, not the whole table.
                var rawSummaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(pauseSale, selectedSubTable.productList, promotions, discountExtraList,  SolveNorettings,  ShopSetting,  false,  RelationPriceParentDict,  RelationPriceDict,  MerchantFeeList,  merchantFee);

                var summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceipt);

                var newPauseSale = ShopHelper.Instance.GetNewPauseSale(pauseSale, selectedSubTable.productList, summaryReceipt, false, pauseSale);

                if (newPauseSale != null)
                {
                    // The QR branch runs only when PromptPay QR display is enabled and the default
                    // bank account has a non-blank PromptPay number.
                    if (SolveNorettings.isShowQRCodePromtPay &&
                    Utility.Instance.BankAccountDefault != null &&
                    !string.IsNullOrWhiteSpace(Utility.Instance.BankAccountDefault.prompt_pay_number))
                    {
                        // Dashes are stripped before formatting, so "012-3-45" becomes "012345".
                        // The QR amount is the recomputed sub-table total, not the stored table
                        // total.
                        var prompt_pay_number = Utility.Instance.BankAccountDefault.prompt_pay_number.Replace("-", "");

                        var content = Utility.Instance.GetQRCodePromtpayFormat(prompt_pay_number, newPauseSale.total);

                        // Pass a callback to be invoked when CreateQRCodePromtPay completes
                        await CreateQRCodePromtPay(content, qrBitMap =>
                        {
                            // Dispatch to the UI thread to call AddQueuePrinterList synchronously with qrBitMap.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Runs through Dispatcher.Invoke on the UI thread with the
                                // generated bitmap, so the queue is filled from the same thread as
                                // in the non-QR branch.
                                AddQueuePrinterList(
                                    newPauseSale,
                                    selectedSubTable.productList,
                                    responseList.ticket_id + "_" + responseList.device_name,
                                    PrintPauseSaleType.Cashier,
                                    true,
                                    true,
                                    false,
                                    qrBitMap);
                            });
                        });
                    }
                    else
                    {
                        AddQueuePrinterList(newPauseSale, selectedSubTable.productList, responseList.ticket_id + "_" + responseList.device_name, PrintPauseSaleType.Cashier, true, true, false, null);
                    }
                    var deviceName = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : $"จาก: { responseList.device_name } \n";
                    var startWord = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ:" : "ชื่อบิล:";
                    ToastMessage(deviceName + startWord + " " + newPauseSale.name + " พิมพ์ใบแจ้งยอด โต๊ะย่อย!!");
                    // This handler always answers on the response topic. A matching topic is
                    // required to reach this point, so there is no old-version fallback.
                    _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object> { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id });
                    Analytics.TrackEvent("Restaurant", new Dictionary<string, string> { { "EventAction", "ReceiveOrderPrintInvoice" } });
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message, "",  SHOP_DIALOG_HOST);
            }
        }


        /// <summary>
        /// Builds a repriced copy of a paused sale for a given subset of orders. Points and point
        /// discounts are forced to zero, and no coupon discounts are passed in. The member, bill
        /// discount type, service charge and VAT-avoid flags are copied from a deep copy of the
        /// stored sale. The final object comes from GetNewPauseSale, with ignoreIncrement passed
        /// through unchanged.
        /// </summary>
        private PauseSale GetNewPauseSaleForSplitOrder(PauseSale pauseSale, List<Product> currentOrderList, bool ignoreIncrement = false)
        {
            PauseSale updatedPauseSale = pauseSale.CreateDeepCopy();
            List<Promotion> promotions = PromotionList.Clone();
            MerchantFeeData merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSale.merchant_fee);
            var rawSummaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(pauseSale, currentOrderList, promotions, new List<DiscountExtra>(), SolveNorettings, ShopSetting, false, RelationPriceParentDict, RelationPriceDict, MerchantFeeList, merchantFee);
            // assign fix value
            rawSummaryReceipt.Member = Utility.Instance.DeserializeObject<Member>(updatedPauseSale.member);

            rawSummaryReceipt.Orders = currentOrderList;
            rawSummaryReceipt.UsePointValue = 0;
            rawSummaryReceipt.DiscountPointValue = 0;
            rawSummaryReceipt.DiscountBillType = updatedPauseSale.discount_type;
            // For a Baht discount the bill value is set to 0, and the stored rate is kept only for
            // other discount types. For example, discount_type Baht with rate 50 contributes 0,
            // while a rate-type discount of 10 keeps 10.
            rawSummaryReceipt.DiscountBillValue = updatedPauseSale.discount_type == (int)DiscountType.Baht ? 0 : updatedPauseSale.discount_rate;
            rawSummaryReceipt.isUseServiceCharge = updatedPauseSale.is_use_service_charge;
            rawSummaryReceipt.isEnableAvoidVat = updatedPauseSale.enable_avoid_vat;

            var summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceipt);

            return ShopHelper.Instance.GetNewPauseSale(pauseSale, currentOrderList, summaryReceipt, ignoreIncrement);
        }

        /// <summary>
        /// Handles a full-table invoice request. It resolves the table like the kitchen handler and
        /// records the requesting staff member. It adds WaitPayment to the alerts and saves the
        /// sale, without a transaction, before anything is printed. It then queues the cashier
        /// invoice for the stored product list, optionally with a PromptPay QR. Finally it notifies
        /// kitchen displays, republishes all paused sales with the ticket id, and answers the
        /// sender.
        /// </summary>
        private async void ReceivePrintInvoice(InfoResponseMQTTList<PauseSale> responseList, int tableNo = -1, string topic = "")
        {
            try
            {
                var receiveTableNo = -1;

                if (tableNo > -1)
                {
                    receiveTableNo = tableNo;
                }
                else if (responseList.data?.Count > 0)
                {
                    var first = responseList.data[0];
                    receiveTableNo = first.table_no;
                }
                var pauseSale = await PauseSaleHelper.Instance.GetByTableNo(receiveTableNo);
                if (pauseSale != null)
                {
                    if (string.IsNullOrWhiteSpace(pauseSale.name))
                    {
                        var itemTitle = TitleTableList.Where(it => it.table_no == pauseSale.table_no).FirstOrDefault();
                        var tmpStr = itemTitle?.name ?? pauseSale.table_no.ToString();
                        pauseSale.name = SolveNorettings.ModeType.Equals("Restaurant") ? tmpStr : pauseSale.title;
                    }
                    pauseSale.title = pauseSale.name;
                    var max_length = Utility.Instance.GetTitleTableNameLength(pauseSale.name);
                    pauseSale.name_length = max_length;
                    pauseSale.request_staff = responseList.request_staff;
                    // WaitPayment is added only if missing, and alert_list is rebuilt so the saved
                    // JSON matches the in-memory alerts.
                    var indexWaitPayment = pauseSale.alert.ToList().FindIndex(status => status.Equals(ActionKitchenType.WaitPayment.Value));
                    if (indexWaitPayment < 0)
                    {
                        pauseSale.alert.Add(ActionKitchenType.WaitPayment.Value);
                    }
                    pauseSale.alert_list = Utility.Instance.SerializeObject(pauseSale.alert);
                    // The update is awaited before printing, so a failed save stops the handler
                    // before any job is queued or any response is sent.
                    await PauseSaleHelper.Instance.UpdateByTableNo(pauseSale);

                    var orderList = Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list);

                    if (SolveNorettings.isShowQRCodePromtPay &&
                    Utility.Instance.BankAccountDefault != null &&
                    !string.IsNullOrWhiteSpace(Utility.Instance.BankAccountDefault.prompt_pay_number))
                    {
                        var prompt_pay_number = Utility.Instance.BankAccountDefault.prompt_pay_number.Replace("-", "");

                        // The QR amount is the stored pauseSale.total, because this path prints
                        // the whole table without repricing.
                        var content = Utility.Instance.GetQRCodePromtpayFormat(prompt_pay_number, pauseSale.total);

                        // Wait until CreateQRCodePromtPay completes before proceeding.
                        await CreateQRCodePromtPay(content, qrBitMap =>
                        {
                            // Dispatch to the UI thread to call AddQueuePrinterList synchronously with qrBitMap.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                AddQueuePrinterList(
                                    pauseSale,
                                    orderList,
                                    responseList.ticket_id + "_" + responseList.device_name,
                                    PrintPauseSaleType.Cashier,
                                    true,
                                    true,
                                    false,
                                    qrBitMap);
                            });
                        });
                    }
                    else
                    {
                        AddQueuePrinterList(pauseSale, orderList, responseList.ticket_id + "_" + responseList.device_name, PrintPauseSaleType.Cashier, true, true);
                    }

                    var deviceName = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : $"จาก: { responseList.device_name } \n";
                    var startWord = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ:" : "ชื่อบิล:";
                    ToastMessage(deviceName + startWord + " " + pauseSale.name + " พิมพ์ใบแจ้งยอด!!");
                    // As in the multiple-invoice loop, a display-only clone carrying just the
                    // WaitPayment status is sent, and only when kitchen displays exist.
                    if (KitchenDisplayList.Count > 0)
                    {
                        var updatePauseSale = pauseSale.Clone();
                        updatePauseSale.alert.Clear();
                        updatePauseSale.alert.Add(ActionKitchenType.WaitPayment.Value);
                        _ea.GetEvent<ActionKitchenPauseSaleSentEvent>().Publish(updatePauseSale);
                    }
                    // Passing ticket_id lets the refreshed paused-sale broadcast carry the
                    // identifier of the request that triggered it.
                    PublishPauseSaleAll(responseList.ticket_id);
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object> { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id });
                    }
                    else
                    {
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    }
                    Analytics.TrackEvent("Restaurant", new Dictionary<string, string> { { "EventAction", "ReceiveOrderPrintInvoice" } });
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        private void ReceivePrintInvoice(MQTTTRequest<PauseSale> request)
        {

            // A null table_no becomes -1, which makes the handler fall back to the payload's first
            // item. A non-numeric table_no throws here, outside the handler's try block, so it
            // reaches this wrapper's caller.
            ReceivePrintInvoice(request.payload, int.Parse(request.table_no ?? "-1"), request.topic);
        }

        /// <summary>
        /// Prints an invoice for a split portion of a table. The stored sale supplies the name,
        /// member, merchant fee and coupons, but the items come from the first payload item's
        /// product_list. Those items are repriced for the member and then summarized with the
        /// restored coupons. The repriced sale is printed, optionally with a PromptPay QR for the
        /// split total, and is never saved, so the stored record keeps its full order.
        /// </summary>
        private async void ReceivePrintInvoiceSplit(InfoResponseMQTTList<PauseSale> responseList, int tableNo = -1, string topic = "")
        {
            try
            {
                // STEP 1: Initialize Variables
                var receiveTableNo = -1;

                if (tableNo > -1)
                {
                    receiveTableNo = tableNo;
                }
                else if (responseList.data?.Count > 0)
                {
                    var first = responseList.data[0];
                    receiveTableNo = first.table_no;
                }

                var pauseSaleDB = await PauseSaleHelper.Instance.GetByTableNo(receiveTableNo);
                if (pauseSaleDB != null)
                {
                    if (string.IsNullOrWhiteSpace(pauseSaleDB.name))
                    {
                        var itemTitle = TitleTableList.Where(it => it.table_no == pauseSaleDB.table_no).FirstOrDefault();
                        var tmpStr = itemTitle?.name ?? pauseSaleDB.table_no.ToString();
                        pauseSaleDB.name = SolveNorettings.ModeType.Equals("Restaurant") ? tmpStr : pauseSaleDB.title;
                    }
                    pauseSaleDB.title = pauseSaleDB.name;
                    var max_length = Utility.Instance.GetTitleTableNameLength(pauseSaleDB.name);
                    pauseSaleDB.name_length = max_length;
                    // Reads data[0] directly. With an explicit tableNo and an empty data list this
                    // throws, and the error dialog is shown.
                    var value = responseList.data[0];
                    var orderList = Utility.Instance.DeserializeObjectList<Product>(value.product_list);

                    var member = Utility.Instance.DeserializeObject<Member>(pauseSaleDB.member);
                    var merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSaleDB.merchant_fee);
                    // Recalculates the split order lines against the stored member and the price
                    // relation tables before the receipt summary is built from them.
                    ShopHelper.Instance.HandleUpdateOrderList(orderList, member, SolveNorettings, ShopSetting, isTaxExclusive, RelationPriceParentDict, RelationPriceDict, true);

                    List<Promotion> promotions = PromotionList.Clone();
                    List<DiscountExtra> discountExtraList = new List<DiscountExtra>();
                    Dictionary<string, string> discountCodeMapName = new Dictionary<string, string>();
                    ShopHelper.Instance.HandleRestoreDiscountCoupon(pauseSaleDB.discount_coupon, promotions, discountExtraList, discountCodeMapName);

                    var rawSummaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(pauseSaleDB, orderList, promotions, discountExtraList,  SolveNorettings,  ShopSetting,  false,  RelationPriceParentDict,  RelationPriceDict,  MerchantFeeList,  merchantFee);
                    var summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceipt);

                    // The stored sale is passed both as the base and as the final argument.
                    // ignoreIncrement is true here, whereas the sub-table handler passes false.
                    var newPauseSale = ShopHelper.Instance.GetNewPauseSale(pauseSaleDB, orderList, summaryReceipt, true, pauseSaleDB);

                    if (SolveNorettings.isShowQRCodePromtPay &&
                    Utility.Instance.BankAccountDefault != null &&
                    !string.IsNullOrWhiteSpace(Utility.Instance.BankAccountDefault.prompt_pay_number))
                    {
                        var prompt_pay_number = Utility.Instance.BankAccountDefault.prompt_pay_number.Replace("-", "");

                        // The QR amount is the recomputed split total, not the table's stored
                        // total.
                        var content = Utility.Instance.GetQRCodePromtpayFormat(prompt_pay_number, newPauseSale.total);

                        // Pass a callback to be invoked when CreateQRCodePromtPay completes
                        await CreateQRCodePromtPay(content, qrBitMap =>
                        {
                            // Dispatch to the UI thread to call AddQueuePrinterList synchronously with qrBitMap.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                AddQueuePrinterList(
                                    newPauseSale,
                                    orderList,
                                    responseList.ticket_id + "_" + responseList.device_name,
                                    PrintPauseSaleType.Cashier,
                                    true,
                                    true,
                                    false,
                                    qrBitMap);
                            });
                        });
                    }
                    else
                    {
                        AddQueuePrinterList(newPauseSale, orderList, responseList.ticket_id + "_" + responseList.device_name, PrintPauseSaleType.Cashier, true, true);
                    }

                    var deviceName = string.IsNullOrWhiteSpace(responseList.device_name) ? "" : $"จาก: { responseList.device_name } \n";
                    var startWord = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ:" : "ชื่อบิล:";
                    // The toast uses the stored table name, because the split copy's name is not
                    // read back.
                    ToastMessage(deviceName + startWord + " " + pauseSaleDB.name + " พิมพ์ใบแจ้งยอด!!");
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object> { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id });
                    }
                    else
                    {
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    }
                    // Tracked under its own action name, so split invoices can be counted apart
                    // from full-table invoices.
                    Analytics.TrackEvent("Restaurant", new Dictionary<string, string> { { "EventAction", "ReceiveOrderPrintInvoiceSplit" } });
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message, "", SHOP_DIALOG_HOST);
            }
        }
    }
}
