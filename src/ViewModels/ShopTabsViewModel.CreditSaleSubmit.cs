/*
 * Submits a sell-on-credit sale and handles what follows it: point redemption, held-bill (pause
 * sale) cleanup and restaurant MQTT broadcasts. CreateTransactionSellOnCreditAsync builds a
 * transaction and sends it through a request-id wrapper. It turns the response code into alerts or
 * a logout. On success it fills the receipt properties, updates local product stock, prints the
 * delivery receipt and clears the order. In restaurant mode, parent and normal terminals broadcast
 * stock and pause-sale updates, while child terminals send a payment request and start a timeout
 * instead of writing pause sales themselves. Point redemption runs from OnCheckExchangePoint
 * through a numpad dialog into ExchangePointToDiscount. That method caps the points, converts them
 * to a rounded discount and records a single history entry that the discount list then shows.
 */
using LibVLCSharp.Shared;
using Makaretu.Dns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using solbeto.Constant;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using Task = System.Threading.Tasks.Task;
using System.Text.Json;
using Prism.Events;
using solbeto.Properties;
using System.Resources;
using System.Security.AccessControl;
using System.Data;
using System.Data.Entity;
using System.Net.Security;
using Image = System.Drawing.Image;
using Font = System.Drawing.Font;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Stores the queue display data in the extra settings, saves them to SQLite, copies the
        /// history into Utility.Instance's settings, then publishes the MQTT queue display event
        /// and bumps a stat counter. As an async void method it cannot be awaited, so every failure
        /// is caught and logged here.
        /// </summary>
        private async void SaveQueueDisplayDataAndPublishMQTT(QueueDisplayData data)
        {
            try
            {
                // When no extra settings object exists yet, a fresh one is created so the history
                // has somewhere to live.
                solbeto.Model.ExtraSettings extraSettings = SolveNorettings.ExtraSettingsObj ?? new solbeto.Model.ExtraSettings();
                extraSettings.queueDisplayHistory = data;
                SolveNorettings.ExtraSettingsObj = extraSettings;

                await SQLiteHelper.Instance.UpdateField("extraSettings", SolveNorettings.extraSettings);

                // Keeps the settings held by Utility.Instance showing the same history as the
                // local settings object.
                Utility.Instance.SolveNorettings.ExtraSettingsObj.queueDisplayHistory = SolveNorettings?.ExtraSettingsObj?.queueDisplayHistory;

                // The event is raised only after the awaited save finished without throwing; a
                // failed save skips both the publish and the stat count.
                _ea.GetEvent<MQTTQueueDisplayPublishEvent>().Publish();
                Utility.Instance.IncreaseStatCount(StatCountKey.op_queue_display);

            }
            catch (Exception ex)
            {
                _logError.Error(ex, $"Error saving queue display data: {ex.Message}");
            }
        }

        /// <summary>
        /// Saves PauseSaleWaitUpdate (the held bill left after a split payment) and, on parent or
        /// normal restaurant terminals, rebroadcasts the full pause-sale list. It is async void and
        /// fire-and-forget, so errors are only logged.
        /// </summary>
        private async void UpdateItemSplitPaymentPauseSale()
        {
            // Child terminals return before touching local pause-sale storage; in child mode,
            // split payments are reported to the parent over MQTT instead.
            if (SolveNorettings.isEnableRestaurant)
            {
                if (isOBLAREXChildMode() || isPrivateChildMode())
                {
                    return;
                }
            }

            // A held bill without a createAt value is not written at all.
            if (PauseSaleWaitUpdate != null && !string.IsNullOrWhiteSpace(PauseSaleWaitUpdate.createAt))
            {
                try
                {
                    List<PauseSale> PauseSales = new List<PauseSale>();

                    await PauseSaleHelper.Instance.UpdateById(PauseSaleWaitUpdate);
                    UpdatePauseSaleCount(-1);

                    if (SolveNorettings.isEnableRestaurant)
                    {
                        if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                        {
                            // The list is reloaded from storage after the update so the broadcast
                            // carries the saved state, not the in-memory objects.
                            PauseSales = await PauseSaleHelper.Instance.GetAll();

                            var ticketID = Utility.Instance.GetTicketID();
                            var response = new InfoResponseMQTTList<PauseSale>()
                            {
                                _id = "",
                                success = 1,
                                platform = "windows",
                                version = Utility.Instance.Version,
                                device_name = SolveNorettings.DeviceName,
                                data = PauseSales,
                                dbname = SolveNorettings.DBName,
                                message = "",
                                ticket_id = ticketID,
                            };
                            // Subscribers receive the whole current pause-sale list, with an empty
                            // _id and message and success set to 1.
                            _ea.GetEvent<MQTTOrderAllSentEvent>().Publish(response);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            }
        }

        /// <summary>
        /// Deletes TmpPauseSale (the held bill that was paid in full), refreshes the pause-sale
        /// count and, on parent or normal restaurant terminals, broadcasts the remaining list.
        /// Child terminals skip all of this.
        /// </summary>
        private async void RemoveItemPauseSale()
        {
            if (SolveNorettings.isEnableRestaurant)
            {
                if (isOBLAREXChildMode() || isPrivateChildMode())
                {
                    return;
                }
            }

            if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
            {
                List<PauseSale> pauseSaleList = new List<PauseSale>();

                await PauseSaleHelper.Instance.Delete(TmpPauseSale);

                // This is a raw text search on the serialized product list. If any product carries
                // status_serial_number true, the count is recomputed from the whole stored list;
                // otherwise UpdatePauseSaleCount gets -1, the same value used after a split
                // update.
                if (TmpPauseSale.product_list.Contains("\"status_serial_number\":true"))
                {
                    PauseSales = await PauseSaleHelper.Instance.GetAll();
                    UpdatePauseSaleCount(PauseSales.Count);
                }
                else
                {
                    UpdatePauseSaleCount(-1);
                }

                if (SolveNorettings.isEnableRestaurant)
                {
                    if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                    {
                        // Read after the delete, so the broadcast no longer contains the paid
                        // bill.
                        pauseSaleList = await PauseSaleHelper.Instance.GetAll();

                        var ticketID = Utility.Instance.GetTicketID();
                        var response = new InfoResponseMQTTList<PauseSale>()
                        {
                            _id = "",
                            success = 1,
                            platform = "windows",
                            version = Utility.Instance.Version,
                            device_name = SolveNorettings.DeviceName,
                            data = pauseSaleList,
                            dbname = SolveNorettings.DBName,
                            message = "",
                            ticket_id = ticketID,
                        };
                        _ea.GetEvent<MQTTOrderAllSentEvent>().Publish(response);
                    }
                }
            }
        }
        /// <summary>
        /// Tells other restaurant terminals about a completed sale so they can adjust stock. It
        /// sends the transaction and the current coupons with an empty pause-sale list; nothing is
        /// sent when restaurant mode is off.
        /// </summary>
        private void PublishOrderUpdateStock(TransactionData transaction, List<Promotion> currentCoupons)
        {
            if (SolveNorettings.isEnableRestaurant)
            {
                var ticketID = Utility.Instance.GetTicketID();
                var response = new InfoResponseMQTTList<PauseSale>()
                {
                    _id = "",
                    success = 1,
                    platform = "windows",
                    version = Utility.Instance.Version,
                    device_name = SolveNorettings.DeviceName,
                    data = new List<PauseSale>(),
                    dbname = SolveNorettings.DBName,
                    transaction = transaction,
                    message = "",
                    ticket_id = ticketID,
                    current_coupons = currentCoupons,
                };
                _ea.GetEvent<MQTTOrderUpdateStockSentEvent>().Publish(response);
            }
        }

        /// <summary>
        /// Normal mode means neither MQTT variant is enabled. Each parent/child check below also
        /// requires its variant's enable flag, so a role flag set on a disabled variant counts for
        /// nothing.
        /// </summary>
        private bool isEnableNormalMode()
        {
            return !SolveNorettings.isEnableMQTTPrivate && !SolveNorettings.isEnableMQTTPOSPOS;
        }

        private bool isOBLAREXParentMode()
        {
            return SolveNorettings.isEnableMQTTPOSPOS && SolveNorettings.isMQTTPOSPOSParentMode;
        }

        private bool isPrivateParentMode()
        {
            return SolveNorettings.isEnableMQTTPrivate && SolveNorettings.isMQTTPrivateParentMode;
        }

        private bool isOBLAREXChildMode()
        {
            return SolveNorettings.isEnableMQTTPOSPOS && SolveNorettings.isMQTTPOSPOSChildMode;
        }

        private bool isPrivateChildMode()
        {
            return SolveNorettings.isEnableMQTTPrivate && SolveNorettings.isMQTTPrivateChildMode;
        }

        /// <summary>
        /// Exposes the two child checks as one public flag; true when either MQTT variant is
        /// enabled in child role.
        /// </summary>
        public bool isChildMode
        {
            get
            {
                return isOBLAREXChildMode() || isPrivateChildMode();
            }
        }

        /// <summary>
        /// Sends a credit sale to the server and completes it locally on success. isMultiplePay
        /// reopens the sell-on-credit view with the reloaded transaction instead of going to print
        /// selection.
        /// </summary>
        private async Task CreateTransactionSellOnCreditAsync(List<Product> orders, SegmentDetail segmentDetail, bool isMultiplePay = false)
        {
            // Clears the e-tax code and QR image from any earlier sale; a failure while clearing
            // is ignored so it cannot block the new sale.
            try
            {
                ETaxCode = "";
                ETaxQRCodeImage = null;
            }
            catch (Exception)
            {
                //do nothing
            }

            // Declared outside the try so the generic failure branch can show the server code; it
            // stays 0 if the send throws.
            int sellOnCreditServerCode = 0;
            try
            {
                ShowLoading();
                // This flag is reset in the finally block, so every return path below, including
                // early logouts, clears it.
                Utility.Instance.isProcessingTransaction = true;
                TransactionData transaction = await GetNewTransactionAsync(orders, new List<SegmentDetail>() { segmentDetail }, isMultiplePay);

                _log.Information("Numpad Dialog Send Transaction Start");
                // The delegate receives a request id from the wrapper. The lambdas tell the
                // wrapper how to read outcome-unknown, in-progress and success states from the
                // response, and how to write an HTTP code and a message back into it.
                var response = await this.RunWithRequestIdAsync<InfoResponse<SellOnCreditData>>(
                    requestId => _repository.SendTransactionForSellOnCreditAsync(transaction, null, requestId),
                    r => r.isOutcomeUnknown,
                    r => r.isRequestInProgress,
                    r => r.success == 1 && r.data != null,
                    (r, httpCode) => { r.code = httpCode; },
                    (r, message) => { r.message = message; },
                    false);
                _log.Information($"Numpad Dialog Send Transaction End => code: {response.code}, success: {response.success}, msg: {response.message}");

                sellOnCreditServerCode = response.code;

                // A 401, or a message of exactly "session expired", reports the expiry, shows the
                // expiry dialog and logs out. HideLoading comes first so the dialog is not covered
                // by the loading overlay.
                if (response.code == 401 || (response.message != null && response.message.Equals("session expired")))
                {
                    Utility.Instance.NotifySessionExpiredFromApi("ShopTabsViewModel.CreateTransactionSellOnCreditAsync", response.code, response.success, response.message);
                    HideLoading();
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmExpireDateTitle".Translate(), "", "", SHOP_DIALOG_HOST);
                    LogoutForExpiredDate();
                    return;
                }
                else if (response.code == 406)
                {
                    // A 406 shows the same expiry dialog and logs out, but without the
                    // session-expired notification.
                    HideLoading();
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmExpireDateTitle".Translate(), "", "", SHOP_DIALOG_HOST);
                    LogoutForExpiredDate();
                    return;
                }
                else if (response.code == 460)
                {
                    // A 460 (package limit) shows the limit dialog and keeps the user logged in
                    // with the order intact.
                    HideLoading();
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmPackageLimit".Translate(), "Tel : +(66)00-000-0000", "", SHOP_DIALOG_HOST);
                    return;
                }
                else if (response.code == 470) // credit limit reached
                {
                    HideLoading();
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "ยอดเครดิตคงเหลือไม่เพียงพอ สำหรับการขายเชื่อ", "", SHOP_DIALOG_HOST);
                    return;
                }
                else if (response.code == 490 && (!isEnableRestaurant)) // out of stock
                {
                    // A 490 is treated as out-of-stock only outside restaurant mode. In restaurant
                    // mode a 490 falls through: a full success payload is processed as a sale, and
                    // otherwise the generic branch shows "(490)".
                    HideLoading();
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "จำนวนสินค้าคงเหลือไม่เพียงพอ สำหรับการขาย", "", SHOP_DIALOG_HOST);
                    return;
                }
                else if (response.success == 1 && response.data != null && response.data.transaction != null && response.data.delivery_invoice != null)
                {
                    if (response.current_coupons != null)
                    {
                        // Copies the coupon list into a new list so CurrentCoupons does not share
                        // the response's list instance.
                        CurrentCoupons = new List<Promotion>(response.current_coupons);
                    }

                    // RemoveItemPauseSale is async void and is not awaited, so the pause-sale
                    // delete and broadcast run alongside the rest of this method.
                    RemoveItemPauseSale();

                    var deliveryInvoice = response.data.delivery_invoice;
                    var taxInvoice = response.data.tax_invoice;
                    // The receipt is the delivery invoice's transaction, and its code is replaced
                    // with the delivery invoice code so printing and video naming use the invoice
                    // number.
                    TransactionReceipt = deliveryInvoice.transaction;
                    CalculateVersionCode = TransactionReceipt.version_code;

                    TransactionReceipt.code = deliveryInvoice.code;

                    // The serialize/deserialize round trip converts order_list into Order objects,
                    // which the receipt list, stock checks and the local product update all use.
                    var orderList = Utility.Instance.DeserializeObjectList<Order>(Utility.Instance.SerializeObject(deliveryInvoice.transaction.order_list));

                    OrderListReceipt = GetOrderListReceipt(orderList);

                    // Uses the segment list when present, else wraps the single
                    // segment_detail_type in a one-item list. That item may be null, which the
                    // pay_type search below tolerates.
                    if (TransactionReceipt.segment_detail_type_list != null && TransactionReceipt.segment_detail_type_list.Count > 0)
                    {
                        SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(TransactionReceipt.segment_detail_type_list);
                    }
                    else
                    {
                        var detail = new List<SegmentDetail>() { TransactionReceipt.segment_detail_type };
                        SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(detail);
                    }

                    // The first segment with pay_type 12 supplies FoodDeliveryNumber, but only
                    // when its reference_number is not blank; every other case sets null.
                    var foodPanda = SegmentDetailTypeList.FirstOrDefault(item => item != null && item.pay_type == 12);
                    if (foodPanda != null)
                    {
                        FoodDeliveryNumber = !string.IsNullOrWhiteSpace(foodPanda.reference_number) ? foodPanda.reference_number : null;
                    }
                    else
                    {
                        FoodDeliveryNumber = null;
                    }

                    SubTotalExcludeVatValue = TransactionReceipt.sub_total_exclude_vat;
                    GrandTotalBeforeTax = TransactionReceipt.sub_total;
                    // With the Exclusive layout the two subtotals are added together (for example
                    // 100 and 7 give 107); otherwise grand_total is used as it stands.
                    if (TransactionReceipt.vat_layout == (int)VatLayout.Exclusive)
                    {
                        SubTotalAll = TransactionReceipt.sub_total_exclude_vat.Addition(TransactionReceipt.sub_total).ToDouble();
                    }
                    else
                    {
                        SubTotalAll = TransactionReceipt.grand_total;
                    }

                    int decimalPlace = Utility.Instance.ShopCurrency.decimal_places;
                    // The shop currency's decimal places are passed along to set the precision of
                    // the receipt VAT.
                    TaxVat = ShopHelper.Instance.GetVatForReceipt(TransactionReceipt.sub_total_exclude_vat, TransactionReceipt.sub_total, TransactionReceipt.grand_total, decimalPlace);

                    RoundingAmountReceipt = TransactionReceipt.rounding_amount;

                    // Reset before the scan so a flag left from the previous receipt cannot stick.
                    // Any order whose stock is not exactly 1.0 (for example 0.5 or 2) turns the
                    // per-unit price on.
                    isShowPricePerUnitForReceipt = false;

                    StockOrderMax = orderList.Max(order => order.stock);

                    orderList.ForEach(order =>
                    {
                        if (order.stock != 1.0)
                        {
                            isShowPricePerUnitForReceipt = true;
                        }
                    });

                    // Awaited before the local product update, so the out-of-stock check runs on
                    // the order list before the local stock is changed.
                    await CheckOutOfStockOrderListAndSendNotfication(orderList);

                    try
                    {
                        // Task.Run keeps the local product update off the calling thread. A
                        // failure there is logged and does not stop printing or clearing the sale.
                        await Task.Run(() =>
                        {
                            _realmManager.UpdateProductList(orderList.ToList());
                        });
                    }
                    catch (Exception ex)
                    {
                        _logError.Error(ex, ex.Message);
                    }

                    HandleLineNotification(true, isMultiplePay);

                    int copyNumber = GetCopyNumberDelivery();
                    // Copy count and counter are static printer state, set before printing;
                    // Counter starts at 0 for this job.
                    RawPrinterHelper.Counter = 0;
                    RawPrinterHelper.CopyNumber = copyNumber;

                    var printReceipt = new PrintReceipt
                    {
                        id = !string.IsNullOrWhiteSpace(TransactionReceipt.codeTmp) ? TransactionReceipt.codeTmp : TransactionReceipt.code,
                        transaction = TransactionReceipt,
                        type = PrintReceiptType.ReceiptDelivery,
                        isReceiptCopied = false,
                        isOpenCashdrawer = false
                    };
                    var printJobLogger = new PrintJobLogger(printReceipt.id, printReceipt.type.ToString());
                    // The logged total includes rounding; for example, grand_total 100 with
                    // rounding_amount 0.25 logs 100.25.
                    printJobLogger.SetTransactionInfo(TransactionReceipt.order_list != null ? TransactionReceipt.order_list.Count : 0, TransactionReceipt.grand_total + TransactionReceipt.rounding_amount);
                    printReceipt.logger = printJobLogger;
                    PrintReceiptOffScreen(printReceipt);

                    // After a restaurant sale, parent and normal terminals broadcast the stock
                    // update directly. Child terminals instead ask over MQTT, choosing the topic
                    // by which held bill was paid.
                    if (SolveNorettings.isEnableRestaurant)
                    {
                        if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                        {
                            PublishOrderUpdateStock(TransactionReceipt, CurrentCoupons);
                        }
                        else if (isOBLAREXChildMode() || isPrivateChildMode())
                        {
                            // A held split bill uses the topic "{table_no}/payment/split/request";
                            // table 5, for example, gives "5/payment/split/request".
                            if (PauseSaleWaitUpdate != null && !string.IsNullOrWhiteSpace(PauseSaleWaitUpdate.product_list))
                            {
                                var ticketID = Utility.Instance.GetTicketID();
                                var pauseSaleLite = Utility.Instance.ConvertPauseSaleToPauseSaleLite(PauseSaleWaitUpdate, StaffData);
                                var response1 = new InfoResponseMQTTList<PauseSaleMQTT>()
                                {
                                    topic = $"{PauseSaleWaitUpdate.table_no}/payment/split/request",
                                    success = 1,
                                    platform = "windows",
                                    version = Utility.Instance.Version,
                                    device_name = SolveNorettings.DeviceName,
                                    ticket_id = ticketID,
                                    transaction_id = Utility.Instance.GetTransactionID(),
                                    data = new List<PauseSaleMQTT>() { pauseSaleLite },
                                    from = new List<int>(),
                                    to = new List<int>(),
                                    dbname = SolveNorettings.DBName,
                                    transaction = TransactionReceipt,
                                    current_coupons = CurrentCoupons
                                };
                                // The topic and payload are kept in LastTopic and LastDataForMQTT,
                                // the request is published, StartMqttTimeout(5) starts a timeout
                                // and the request is written to the log file.
                                LastTopic = response1.topic;
                                LastDataForMQTT = response1;
                                _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(response1);
                                StartMqttTimeout(5);
                                WriteLogFileLites(response1, response1.topic);
                            }
                            else if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
                            {
                                var ticketID = Utility.Instance.GetTicketID();
                                var pauseSaleLite = Utility.Instance.ConvertPauseSaleToPauseSaleLite(TmpPauseSale, StaffData);
                                var response1 = new InfoResponseMQTTList<PauseSaleMQTT>()
                                {
                                    topic = $"{TmpPauseSale.table_no}/payment/all/request",
                                    success = 1,
                                    platform = "windows",
                                    version = Utility.Instance.Version,
                                    device_name = SolveNorettings.DeviceName,
                                    ticket_id = ticketID,
                                    transaction_id = Utility.Instance.GetTransactionID(),
                                    data = new List<PauseSaleMQTT>() { pauseSaleLite },
                                    from = new List<int>(),
                                    to = new List<int>(),
                                    dbname = SolveNorettings.DBName,
                                    transaction = TransactionReceipt,
                                    current_coupons = CurrentCoupons
                                };
                                LastTopic = response1.topic;
                                LastDataForMQTT = response1;
                                _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(response1);
                                StartMqttTimeout(5);
                                WriteLogFileLites(response1, response1.topic);
                            }
                            else
                            {
                                // A sale with no held bill still informs the parent, using table
                                // "-1" and an empty data list.
                                var ticketID = Utility.Instance.GetTicketID();
                                var response1 = new InfoResponseMQTTList<PauseSaleMQTT>()
                                {
                                    topic = $"-1/payment/all/request",
                                    success = 1,
                                    platform = "windows",
                                    version = Utility.Instance.Version,
                                    device_name = SolveNorettings.DeviceName,
                                    ticket_id = ticketID,
                                    transaction_id = Utility.Instance.GetTransactionID(),
                                    data = new List<PauseSaleMQTT>(),
                                    from = new List<int>(),
                                    to = new List<int>(),
                                    dbname = SolveNorettings.DBName,
                                    transaction = TransactionReceipt,
                                    current_coupons = CurrentCoupons,
                                };
                                LastTopic = response1.topic;
                                LastDataForMQTT = response1;
                                _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(response1);
                                StartMqttTimeout(5);
                                WriteLogFileLites(response1, response1.topic);
                            }
                        }
                    }

                    // The order is cleared only after printing and the MQTT messages have been
                    // started from TransactionReceipt and CurrentCoupons.
                    OnClearOrderAllForTransactionSuccess();
                    SetDefaultCustomerDisplay();
                    if (isMultiplePay)
                    {
                        // In multi-pay mode the saved transaction is reloaded by id so the next
                        // sell-on-credit step starts from the server's copy.
                        TransactionData transactionLast = await _repository.LoadTransactionByIDAsync(TransactionReceipt._id);

                        // Loading is hidden in every case except a child terminal with
                        // LastDataForMQTT set, where the overlay stays up after the MQTT request.
                        if (SolveNorettings.isEnableRestaurant)
                        {
                            if (isOBLAREXChildMode() || isPrivateChildMode())
                            {
                                if (LastDataForMQTT != null)
                                {

                                }
                                else
                                {
                                    HideLoading();
                                }
                            }
                            else
                            {
                                HideLoading();
                            }
                        }
                        else
                        {
                            HideLoading();
                        }

                        ShowSellOnCredit(null, transactionLast, isMultiplePay);
                    }
                    else
                    {
                        if (SolveNorettings.isEnableRestaurant)
                        {
                            if (isOBLAREXChildMode() || isPrivateChildMode())
                            {
                                if (LastDataForMQTT != null)
                                {

                                }
                                else
                                {
                                    HideLoading();
                                }
                            }
                            else
                            {
                                HideLoading();
                            }
                        }
                        else
                        {
                            HideLoading();
                        }

                        await ChoosePrintSellOnCreditAsync(TransactionReceipt, taxInvoice, deliveryInvoice);
                        // The recording is named after the delivery invoice code; for example,
                        // code INV01 gives "DEBIT-INV01".
                        EndRecordVideo($"DEBIT-{deliveryInvoice.code}");
                    }
                }
                else
                {
                    // Reached when the response is neither a handled code nor a complete success.
                    // The alert shows the server message when the code is 0, else only the code;
                    // for example, a 500 shows "(500)".
                    _log.Information($"SellOnCredit submit failed (code={response.code}, success={response.success}, msg={response.message})");
                    HideLoading();
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), sellOnCreditServerCode == 0 ? (response.message ?? "") : $"({sellOnCreditServerCode})", "", SHOP_DIALOG_HOST);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building, sending or processing the sale end here. Work already
                // done before the throw, such as printing or MQTT sends, is not undone.
                _log.Information($"SellOnCredit Send Transaction End => ERROR: {ex.Message}");
                _logError.Error(ex, ex.Message);
                HideLoading();
                await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
            finally
            {
                // Runs on every exit, including the early returns, so the processing flag never
                // stays set.
                Utility.Instance.isProcessingTransaction = false;
            }
        }

        /// <summary>
        /// Opens a numpad to choose how many member points to redeem, after checking that points
        /// are available and the order is not empty.
        /// </summary>
        private void OnExchangePoint()
        {
            // Available points are point_value minus pending_point; for example, 120 with 20
            // pending leaves 100.
            var memberPoint = SelectedMember.point_value.Subtract(SelectedMember.pending_point).ToDouble();
            if (SelectedMember != null && memberPoint <= 0)
            {
                notifier.ShowWarning("DialogConfirmEmptyPoint".Translate());
                return;
            }

            if (OrderProductList.Count <= 0)
            {
                notifier.ShowWarning("DialogConfirmOrderEmpty".Translate());
                return;
            }

            var p = new DialogParameters();
            p.Add("Title", "แลกแต้มสะสม");
            p.Add("ValueNumpad", UsePointValue);
            p.Add("NumpadType", NumpadType.MemberPoint);
            p.Add("isKioskMode", isKioskMode);

            _dialogService.ShowDialogSafe("NumpadView", p, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    try
                    {
                        // The chosen value is floored, so 12.7 becomes 12. Old history is cleared
                        // before the discount is recalculated and a new entry saved.
                        double point = r.Parameters.GetValue<double>("ValueNumpad");
                        PointHistoryList.Clear();
                        UsePointValue = Math.Floor(point.ToDecimal());
                        // The discount is computed first because the discount list, payment view
                        // and customer display all read the values it sets.
                        ExchangePointToDiscount();

                        SetDataDiscountExtraList();
                        UpdateTotalPaidToPaymentView();
                        UpdateTotalPaidCustomerDisplay();
                        SendTrackAnlytics("ExchangePoint", "OrderView");
                    }
                    catch (Exception ex)
                    {
                        _logError.Error(ex, ex.Message);
                        // The alert is not awaited inside the dialog callback.
                        Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
                    }
                }
            });
        }

        /// <summary>
        /// Without a selected member, the member-add flow opens instead of the point numpad.
        /// </summary>
        private void OnCheckExchangePoint()
        {
            HidePopup();

            if (SelectedMember == null)
            {
                OnAddMemberToOrder();
                return;
            }

            OnExchangePoint();
        }

        /// <summary>
        /// Turns UsePointValue into DiscountPointValue. The rate is exchange_price divided by
        /// exchange_point; price 1 for 10 points gives 0.1. Points are capped at the member's
        /// available points and the discount at the bill total. The optional argument replaces the
        /// computed total.
        /// </summary>
        private void ExchangePointToDiscount(decimal? totalPriceIncludeDiscount = null)
        {
            decimal ratio = ShopSetting.exchange_price.Divide(ShopSetting.exchange_point);
            decimal maximumPoint = SelectedMember.point_value.Subtract(SelectedMember.pending_point);

            // Points beyond the available balance are cut back; 150 requested with 100 available
            // becomes 100.
            if (UsePointValue > maximumPoint)
            {
                UsePointValue = maximumPoint;
            }

            DiscountPointValue = UsePointValue.Multiply(ratio);
            // True only when the tax is exclusive but the shop's vat_layout is not Exclusive. With
            // isTaxExclusive false, or with the Exclusive layout, it is false.
            bool isExcludeVatCalculation = (isTaxExclusive && ShopSetting.vat_layout == (int)VatLayout.Exclusive) == false && isTaxExclusive == true;
            // The computed total is clamped at 0, so a negative total gives no discount room.
            decimal totalPriceIncludeVat = totalPriceIncludeDiscount.HasValue ? totalPriceIncludeDiscount.Value : Math.Max(0, GetTotalPriceIncludeDiscountForMemberPoint(isExcludeVatCalculation));

            // A discount larger than the bill is cut to the bill and the points recomputed,
            // rounded up. With rate 0.1, 150 points (discount 15) on a total of 12 become 120
            // points and a discount of 12.
            if (DiscountPointValue > totalPriceIncludeVat)
            {
                UsePointValue = Math.Ceiling(totalPriceIncludeVat.Divide(ratio));
                DiscountPointValue = totalPriceIncludeVat;
            }

            // Apply rounding to ensure net after discount (after VAT) lands on a saleable step.
            decimal targetPostVat = totalPriceIncludeVat;
            // The discount is adjusted by the configured rounding rule against the bill total, so
            // the value actually applied may differ from points times rate.
            DiscountPointValue = Utility.Instance.AdjustBillDiscountRounding(DiscountPointValue, targetPostVat, SolveNorettings.RoundingRule);

            // If adjustment reduced the discount to zero, reset point usage.
            if (UsePointValue > 0 && DiscountPointValue <= 0)
            {
                UsePointValue = 0;
                DiscountPointValue = 0;
                PointHistoryList.Clear();
                Utility.Instance.ShowToast("PointDiscountTooSmall".Translate(), ToastMessageType.Warning);
            }

            // Runs after the reset above; with UsePointValue at 0 the history is left empty.
            SavePointHistoryList();
        }

        /// <summary>
        /// Records the redemption as one history entry of type 1 with get_point false. The balance
        /// is available points minus used points; for example, 100 - 30 = 70.
        /// </summary>
        private void SavePointHistoryList()
        {
            if (SelectedMember != null && UsePointValue > 0)
            {
                decimal oldPointMember = SelectedMember.point_value.Subtract(SelectedMember.pending_point);
                decimal pointBalance = (oldPointMember - UsePointValue);
                // Cleared first so repeated calls keep only one redemption entry.
                PointHistoryList.Clear();

                MemberPointHistory pointHistory = new MemberPointHistory
                {
                    timestamp = Utility.Instance.GetDateTimeCurrent(),
                    type = 1,
                    get_point = false,
                    value = UsePointValue.ToDouble(),
                    balance = pointBalance.ToDouble(),
                };

                PointHistoryList.Add(pointHistory);
            }
        }

        /// <summary>
        /// Rebuilds the discount lines in a fixed order: coupons, then promotions, then the point
        /// line. The collection is replaced with a new instance rather than edited in place.
        /// </summary>
        private void SetDataDiscountExtraList()
        {
            var discountExtraList = new List<DiscountExtra>();
            if (DiscountCouponList.Count > 0)
            {
                discountExtraList.AddRange(DiscountCouponList);
            }

            if (DiscountPromotionList.Count > 0)
            {
                discountExtraList.AddRange(DiscountPromotionList);
            }

            if (UsePointValue > 0)
            {
                // The point line shows the used points with no decimals, after the translated
                // redeem label and a minus sign.
                DiscounPoint = new DiscountExtra { title = string.Format("RedeemPoint".Translate() + " -{0:N0}", UsePointValue), };
                discountExtraList.Add(DiscounPoint);
            }

            DiscountExtraList = new ObservableCollection<DiscountExtra>(discountExtraList);
        }

        /// <summary>
        /// Resets every point-related value and text and empties the discount list, including any
        /// coupon and promotion lines shown there.
        /// </summary>
        private void ClearMemberPoint()
        {
            PointHistoryList.Clear();
            DiscountPointValue = 0;
            UsePointValue = 0;

            NewPointText = "";
            PointBalanceText = "";
            EarnPointText = "";
            NewPointValue = 0;
            DiscountExtraList.Clear();
        }

        /// <summary>
        /// Clears the receipt note and hides the comment. Only when restaurant mode is on and
        /// ModeType equals "Restaurant" is the default restaurant note applied again; otherwise the
        /// comment is set to empty.
        /// </summary>
        private void OnClearReceiptNote()
        {
            note_in_receipt.Clear();
            isShowComment = false;
            if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
            {
                ApplyDefaultNoteRestaurantType();
            }
            else
            {
                ReceiptComment = "";
            }

            SendTrackAnlytics("ClearNote", "PaymentView");
        }
    }
}
