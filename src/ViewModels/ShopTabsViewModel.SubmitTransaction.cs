/*
 * Submits one sale built from the current orders and payment segments. It then takes either a
 * server-confirmed path or a path that queues the sale offline, and goes on to printing, kitchen
 * and queue dispatch or MQTT payment requests. Finally it clears the order and shows the success
 * dialog. GetNewTransactionAsync builds the transaction, which is sent through
 * RunWithRequestIdAsync unless the offline-payment simulation flag is set, and the response code
 * and success flag pick the branch. Both branches fill the same receipt properties
 * (TransactionReceipt, SegmentDetailTypeList, totals, VAT), so the printing code after them reads
 * one shape whichever path ran. Utility.Instance.isProcessingTransaction stays true for the whole
 * run and is reset in finally.
 */
using solbeto.Constants;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Microsoft.AppCenter.Analytics;
using Prism.Regions;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// The two flags only suppress fresh numbering. When isUseQueuePauseSale is true, the
        /// receipt queue number is not run and pause-sale tickets reuse the existing QueueNumber.
        /// When isOrderUseQueuePauseSale is true, OnRunOrderQueueNumber is skipped. For example,
        /// with both false and isEnableQueueReceipt true, a non-restaurant sale runs
        /// OnRunQueueNumber before printing.
        /// </summary>
        private async Task OnSubmitTransactionCoreAsync(List<Product> orders, List<SegmentDetail> segmentDetails, bool isUseQueuePauseSale = false, bool isOrderUseQueuePauseSale = false)
        {
            // Captured before any await so the print job logger records when submission began, not
            // when printing started.
            DateTime submitTime = DateTime.Now;

            // QR Beam audit — log the charge ids found in segmentDetails
            // so they can be cross-referenced against the order.
            foreach (var beamSeg in segmentDetails.Where(s => s != null && s.pay_type == Config.SEGMENT_QR_BEAM))
            {
                // This loop runs before the try block, so an exception here skips the catch
                // handler and the finally reset; the Where filter keeps null segments from being
                // read.
                _log.Information($"QR Beam bill submit => chargeId: {beamSeg.reference_number}, amount: {beamSeg.price}");
            }

            try
            {
                // Clears the e-tax code and QR image left from the previous sale; any exception
                // from these setters is ignored so it cannot stop the submission.
                ETaxCode = "";
                ETaxQRCodeImage = null;
            }
            catch (Exception ex) { }
            try
            {
                // The loading overlay and the processing flag are set before the transaction is
                // built; the finally block resets the flag on every exit, the early returns
                // included.
                ShowLoading();
                Utility.Instance.isProcessingTransaction = true;
                // This locally built transaction is kept separate from the server response: the
                // offline branch uses it as the receipt, and the change amount and analytics below
                // always read from it.
                var transaction = await GetNewTransactionAsync(orders, segmentDetails);
            _log.Information($"Numpad Dialog Send Transaction Start ==> {transaction.order_list.Count} size");
            // Guard: do not submit transactions with empty item lists
            if (transaction.order_list.Count == 0)
            {
                    // Returns without clearing the order, so the items stay in place for another
                    // attempt.
                    HideLoading();
                    await Utility.Instance.ShowAlertDialogAsync("ตรวจพบบิลขาย มีข้อผิดพลาด ลองใหม่อีกครั้ง", "", "", SHOP_DIALOG_HOST);
                    // Send staff notification about the failed transaction
                    try
                    {
                        // The owner is taken as the first staff entry with no main_user, falling
                        // back to the shop's own email and telephone when no such entry exists.
                        var ownerStaffForError = StaffList.Where(item => item.main_user == null).FirstOrDefault();
                        var emailForError = ownerStaffForError != null ? ownerStaffForError.email : ShopSetting.email;
                        var phoneForError = ownerStaffForError != null ? ownerStaffForError.phonenumber : ShopSetting.telephone;
                        // The package name is added in parentheses only when both PackageBalance
                        // and its main_package are present; otherwise an empty string is used.
                        var packageNameForError = (PackageBalance != null && PackageBalance.main_package != null) ? $"({PackageBalance.main_package.package.name})" : "";
                        var messageForError = $"บิลขาย มีข้อผิดพลาด\nรายการสินค้า: {orders.Count} รายการ\nร้าน: {ShopSetting.name}({packageNameForError})\n{emailForError}\n{phoneForError}\n\nจาก OBLAREX-Windows v{Version}";
                        // Goes to the debug channel; the empty catch around it keeps a
                        // notification failure from replacing the alert already shown.
                        Utility.Instance.NotifyTelegramCodeMobiles(messageForError, TelegramChannel.OBLAREX_DEBUG, "");
                    }
                    catch (Exception errEx) { }
                    return;
                }
                // The drawer opens only for a cash segment with a positive price, so a zero-priced
                // cash segment next to a card payment does not open it. This happens before the
                // server call, so the drawer also opens for sales that end up queued offline.
                var isCashSegment = segmentDetails.Any(item => item.pay_type == Config.SEGMENT_CASH && item.price > 0);
                if (isCashSegment)
                {
                    // Called without await, so submission carries on while the drawer opens.
                    OpenCashDrawerAsync();
                }
            // Reset here so the offline path leaves it empty; the success path may replace it with
            // the server's current_coupons.
            CurrentCoupons = new List<Promotion>();
            // Read once so the hybrid success and failure counters below are fed, or skipped, by
            // the same value even if the debug flag changes while the request is running.
            bool wasOfflineBypass = Utility.Instance.isDebugSimulateOfflinePayment;
            InfoResponseList<TransactionData> response;
            if (wasOfflineBypass) {
                _log.Information($"Numpad Dialog Send Transaction Bypassed (isDebugSimulateOfflinePayment=true, isOfflineMode={isOfflineMode}, manualOverride={_manualOfflineOverride}) => skip API, route to offline branch");
                // A synthetic response with success 0 fails the success test below and sends the
                // sale to the offline queue branch.
                response = new InfoResponseList<TransactionData>() { success = 0, message = "Bypassed: offline payment simulation" };
            } else {
                // The lambdas tell RunWithRequestIdAsync how to read the outcome-unknown,
                // in-progress and success flags from a response and how to write an HTTP code and
                // message back onto it. Success here means success == 1 with at least one data
                // item, the same test the branch below applies.
                response = await RunWithRequestIdAsync(
                    async (requestId) => await _repository.SendTransactionForCashAsync(transaction, requestId: requestId),
                    isOutcomeUnknown: r => r.isOutcomeUnknown,
                    isRequestInProgress: r => r.isRequestInProgress,
                    isSuccess: r => r.success == 1 && r.data != null && r.data.Count > 0,
                    setHttpCode: (r, httpCode) => r.code = httpCode,
                    setMessage: (r, message) => r.message = message);
                _log.Information($"Numpad Dialog Send Transaction End => code: {response.code}, success: {response.success}, dataSize: {response.data?.Count}, msg: {response.message}");
            }            // Handle DialogConfirmPackageLimit — show error and stop
            // Returns before either branch, so nothing is printed, the order is not cleared and
            // the sale is not queued offline.
            if (response.code == 460)
            {
                HideLoading();
                await Utility.Instance.ShowAlertDialogAsync(Extensions.StringExtenstions.Translate("DialogConfirmPackageLimit"), "Tel : +(66)80-000-0000", "", SHOP_DIALOG_HOST, onCloseDialog: null);
                return;
            }
            if (response.code == 490)
            {
                // Payment types 11, 9 and SEGMENT_QR_BEAM exempt a sale from this stop.
                var hasQrOrEdcSegment = segmentDetails.Any(item => item.pay_type == 11 || item.pay_type == Config.SEGMENT_QR_BEAM || item.pay_type == 9);
                // Only a non-restaurant sale with none of those segments stops here. For example,
                // a cash-only retail sale gets the stock alert and returns. A retail sale with a
                // QR Beam segment falls through to the success check and, if that fails, to the
                // offline queue.
                if (!isEnableRestaurant && !hasQrOrEdcSegment)
                {
                    HideLoading();
                    await Utility.Instance.ShowAlertDialogAsync(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "จำนวนสินค้าคงเหลือไม่เพียงพอ สำหรับการขาย", "", SHOP_DIALOG_HOST);
                    return;
                }
            }
            if (response.success == 1 && response.data.Count > 0)
            {
                // Mark any QR Beam segments' charges as used.
                MarkBeamQrChargesUsed(segmentDetails);
                // Only real API-confirmed sales clear the counter. Bypassed sales skip the tracker
                // entirely so a debug flag flip mid-day doesn't reset hybrid triage state.
                if (!wasOfflineBypass) RecordHybridSuccess();
                // Leave offline mode after a successful sale unless it was set manually.
                if (isOfflineMode && !_manualOfflineOverride) isOfflineMode = false;
                // When paying before table selection in restaurant mode with an at-store comment,
                // the sale is paused before the receipt fields are filled from the response.
                if (SolveNorettings.payBeforeTableSelection && SolveNorettings.isEnableRestaurant && isAtStoreComment())
                {
                    await OnPauseSaleAsync();
                }
                // Only the first returned transaction becomes the receipt; any further entries in
                // data are ignored.
                var transactionList = response.data[0];
                if (response.current_coupons != null)
                {
                    CurrentCoupons = new List<Promotion>(response.current_coupons);
                }
                TransactionReceipt = transactionList;
                CalculateVersionCode = TransactionReceipt.version_code;
                // Turns the receipt's order_list into Order objects through a serialize and
                // deserialize round trip; this list feeds the stock maximum, the out-of-stock
                // check and the local product update.
                var orderList = Utility.Instance.DeserializeObjectList<Order>(Utility.Instance.SerializeObject(TransactionReceipt.order_list));

                // The buffet note is appended once and then cleared, so the next sale does not
                // carry it.
                if (Utility.Instance.SolveNorettings.payBeforeTableSelection)
                {
                    TransactionReceipt.comment += Utility.Instance.extraNoteForRestBuffet;
                    Utility.Instance.extraNoteForRestBuffet = "";
                }
                // Receipt display fields are filled only outside restaurant mode.
                if (!isEnableRestaurant)
                {
                    // The list form is used when present. Otherwise the single segment_detail_type
                    // is wrapped in a one-item list, and that item can be null, which is why the
                    // lookup below skips null entries.
                    if (TransactionReceipt.segment_detail_type_list != null && TransactionReceipt.segment_detail_type_list.Count > 0)
                    {
                        SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(TransactionReceipt.segment_detail_type_list);
                    }
                    else
                    {
                        List<SegmentDetail> segmentDetailList = new List<SegmentDetail>()
                        {
                            TransactionReceipt.segment_detail_type
                        };
                        SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(segmentDetailList);
                    }
                    var foodOrderSegment = SegmentDetailTypeList.FirstOrDefault(item => item != null && item.pay_type == Config.SEGMENT_FOOD_ORDER);
                    if (foodOrderSegment != null)
                    {
                        // Takes the reference number of the first food-order segment; a blank or
                        // whitespace reference gives null, as does having no such segment.
                        FoodDeliveryNumber = !string.IsNullOrWhiteSpace(foodOrderSegment.reference_number) ? foodOrderSegment.reference_number : null;
                    }
                    else
                    {
                        FoodDeliveryNumber = null;
                    }
                    // A fresh PauseSale carries the note, staff and receipt code used when
                    // printing.
                    PauseSaleForPrint = new PauseSale();
                    PauseSaleForPrint.note = TransactionReceipt.comment;
                    PauseSaleForPrint.staff = TransactionReceipt.staff;
                    PauseSaleForPrint.reference_receipt_code = TransactionReceipt.code;
                    // The actual staff detail is preferred, with staff_detail as the fallback.
                    PauseSaleStaff = TransactionReceipt.actual_staff_detail != null ? TransactionReceipt.actual_staff_detail : TransactionReceipt.staff_detail;
                    SubTotalExcludeVatValue = TransactionReceipt.sub_total_exclude_vat;
                    GrandTotalBeforeTax = TransactionReceipt.sub_total;
                    // With vat_layout 2, SubTotalAll is the sum of the VAT-exclusive subtotal and
                    // the subtotal. For example, 100 plus 500 gives 600. Any other layout uses
                    // grand_total directly.
                    if (TransactionReceipt.vat_layout == 2)
                    {
                        SubTotalAll = (TransactionReceipt.sub_total_exclude_vat.Addition(TransactionReceipt.sub_total)).ToDouble();
                    }
                    else
                    {
                        SubTotalAll = TransactionReceipt.grand_total;
                    }
                    var decimalPlaces = Utility.Instance.ShopCurrency.decimal_places;
                    // VAT is worked out from the three totals and the shop currency's decimal
                    // places.
                    TaxVat = ShopHelper.Instance.GetVatForReceipt(TransactionReceipt.sub_total_exclude_vat, TransactionReceipt.sub_total, TransactionReceipt.grand_total, decimalPlaces);
                    isShowPricePerUnitForReceipt = false;
                    // StockOrderMax is the highest stock value among the ordered items.
                    StockOrderMax = orderList.Max(order => order.stock);
                }
                CheckOutOfStockOrderListAndSendNotfication(orderList);
                try
                {
                    // Runs the local product update off the calling thread; errors are only
                    // logged, so a local database failure does not undo a sale the server already
                    // confirmed.
                    await Task.Run(() =>
                    {
                        _realmManager.UpdateProductList(orderList.ToList());
                    });
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
                // The second argument is true when more than one payment segment was used.
                HandleLineNotification(false, segmentDetails.Count > 1);
            }
            else
            {
                // Queue the sale for later sync. Record the hybrid failure only for real API
                // attempts; bypassed sales don't enter the feeder — they're not request failures.
                isShowToggleOfflineMode = true;
                if (!wasOfflineBypass)
                {
                    _log.Information($"Cash submit failed: feeding hybrid counter (code={response.code}, success={response.success}, msg={response.message})");
                    RecordHybridFailure();
                }
                // Unix milliseconds give the offline receipt a temporary id. The print job id and
                // the video file name prefer codeTmp, so offline receipts are saved as
                // TMP-ABB-<milliseconds>.
                var currentTimeTick = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                transaction.codeTmp = currentTimeTick.ToString();
                // The locally built transaction becomes the receipt, so every printed figure comes
                // from what was sent rather than from a server reply.
                TransactionReceipt = transaction;
                CalculateVersionCode = TransactionReceipt.version_code;
                // From here to the local product update, this mirrors the success branch; a change
                // to one copy needs the same change in the other so printing sees the same fields.
                var orderList = Utility.Instance.DeserializeObjectList<Order>(Utility.Instance.SerializeObject(TransactionReceipt.order_list));
                if (Utility.Instance.SolveNorettings.payBeforeTableSelection)
                {
                    TransactionReceipt.comment += Utility.Instance.extraNoteForRestBuffet;
                    Utility.Instance.extraNoteForRestBuffet = "";
                }
                if (!isEnableRestaurant)
                {
                    if (TransactionReceipt.segment_detail_type_list != null && TransactionReceipt.segment_detail_type_list.Count > 0)
                    {
                        SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(TransactionReceipt.segment_detail_type_list);
                    }
                    else
                    {
                        List<SegmentDetail> segmentDetailList = new List<SegmentDetail>()
                        {
                            TransactionReceipt.segment_detail_type
                        };
                        SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(segmentDetailList);
                    }
                    var foodOrderSegment = SegmentDetailTypeList.FirstOrDefault(item => item != null && item.pay_type == Config.SEGMENT_FOOD_ORDER);
                    if (foodOrderSegment != null)
                    {
                        FoodDeliveryNumber = !string.IsNullOrWhiteSpace(foodOrderSegment.reference_number) ? foodOrderSegment.reference_number : null;
                    }
                    else
                    {
                        FoodDeliveryNumber = null;
                    }
                    PauseSaleForPrint = new PauseSale();
                    PauseSaleForPrint.note = TransactionReceipt.comment;
                    PauseSaleForPrint.staff = TransactionReceipt.staff;
                    PauseSaleForPrint.reference_receipt_code = TransactionReceipt.code;
                    PauseSaleStaff = TransactionReceipt.actual_staff_detail != null ? TransactionReceipt.actual_staff_detail : TransactionReceipt.staff_detail;
                    SubTotalExcludeVatValue = TransactionReceipt.sub_total_exclude_vat;
                    GrandTotalBeforeTax = TransactionReceipt.sub_total;
                    if (TransactionReceipt.vat_layout == 2)
                    {
                        SubTotalAll = (TransactionReceipt.sub_total_exclude_vat.Addition(TransactionReceipt.sub_total)).ToDouble();
                    }
                    else
                    {
                        SubTotalAll = TransactionReceipt.grand_total;
                    }
                    var decimalPlaces = Utility.Instance.ShopCurrency.decimal_places;
                    TaxVat = ShopHelper.Instance.GetVatForReceipt(TransactionReceipt.sub_total_exclude_vat, TransactionReceipt.sub_total, TransactionReceipt.grand_total, decimalPlaces);
                    isShowPricePerUnitForReceipt = false;
                    StockOrderMax = orderList.Max(order => order.stock);
                }
                CheckOutOfStockOrderListAndSendNotfication(orderList);
                try
                {
                    await Task.Run(() =>
                    {
                        _realmManager.UpdateProductList(orderList.ToList());
                    });
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
                // The sale is stored offline only after its receipt fields are prepared, and QR
                // Beam charges are marked used on this path too, so a charge spent on an offline
                // sale is not offered again.
                DatabaseServices.TransactionHelper.Instance.AddTransactionOffline(transaction);
                MarkBeamQrChargesUsed(segmentDetails);
                UpdateTransactionOfflineCount();
                // Sent only while isSendNotificationOffline is false. The flag is set only after
                // the notify call returns, so if that call throws, the next offline sale tries
                // again.
                if (!Utility.Instance.isSendNotificationOffline)
                {
                    try
                    {
                        var ownerStaff = StaffList.Where(item => item.main_user == null).FirstOrDefault();
                        var email = ownerStaff != null ? ownerStaff.email : ShopSetting.email;
                        var phone = ownerStaff != null ? ownerStaff.phonenumber : ShopSetting.telephone;
                        // The package name is added only when both PackageBalance and main_package
                        // exist.
                        var packageName = (PackageBalance != null && PackageBalance.main_package != null) ? $"({PackageBalance.main_package.package.name})" : "";
                        var message = $"windows มีบิลออฟไลน์({response.code})\nร้าน {ShopSetting.name}({packageName})\n{email}\n{phone}\n{transaction.order_list.Count} รายการ\n\nจาก OBLAREX-Windows v{Version}";
                        Utility.Instance.NotifyTelegramCodeMobiles(message, TelegramChannel.OFFLINE_WINDOWS, "");
                        Utility.Instance.isSendNotificationOffline = true;
                        _repository.SendLogTransactionOfflineAsync(transaction);
                    }
                    catch (Exception ex)
                    {

                    }
                }
                // && binds tighter than ||, so this matches code 401 or a non-null message exactly
                // equal to "session expired". The sale has already been queued offline, so logging
                // out does not lose it.
                if (response.code == 401 || response.message != null && response.message.Equals("session expired"))
                {
                    // Reports the expired session together with the response details before the
                    // alert is shown.
                    Utility.Instance.NotifySessionExpiredFromApi("ShopTabsViewModel.SendTransaction", response.code, response.success, response.message);
                    HideLoading();
                    // need add delay dialog here to delay load page user not smooth
                    await Task.Delay(300);
                    await Utility.Instance.ShowAlertDialogAsync(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), response.message, "", SHOP_DIALOG_HOST);
                    LogoutForExpiredDate();
                    return;
                }
                // Logs out through the same path as an expired session, again after the sale is
                // already stored offline.
                if (response.code == 406)
                {
                    HideLoading();
                    // need add delay dialog here to delay load page user not smooth
                    await Task.Delay(300);
                    await Utility.Instance.ShowAlertDialogAsync(Extensions.StringExtenstions.Translate("DialogConfirmExpireDateTitle"), "", "", SHOP_DIALOG_HOST);
                    LogoutForExpiredDate();
                    return;
                }
            }
            // Both branches join here. The change shown comes from the locally built transaction,
            // while the customer display gets the receipt.
            PublishSOLVENORhowChangeActivity(transaction.change);
            UpdateTransactionCustomerDisplay(TransactionReceipt);
            // In restaurant mode, parent and normal modes print and dispatch orders on this
            // device, while child modes send the payment as an MQTT request.
            if (SolveNorettings.isEnableRestaurant)
            {
                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                {
                    PrintReceiptType moveToType = PrintReceiptType.Receipt;
                    // false when isUseQueuePauseSale is set, otherwise isEnableQueueReceipt; no
                    // new receipt queue number is generated in this branch, so the existing
                    // QueueNumber is printed.
                    var isRunQueueNumber = !isUseQueuePauseSale ? isEnableQueueReceipt : false;

                    // The print id prefers the temporary offline code and falls back to the server
                    // receipt code.
                    var printReceipt = new PrintReceipt()
                    {
                        id = !string.IsNullOrWhiteSpace(TransactionReceipt.codeTmp) ? TransactionReceipt.codeTmp : TransactionReceipt.code,
                        transaction = TransactionReceipt,
                        type = moveToType,
                        isRunQueueNumber = isRunQueueNumber,
                        queueNumber = QueueNumber,
                        isReceiptCopied = false
                    };
                    var printLogger = new PrintJobLogger(printReceipt.id, printReceipt.type.ToString());
                    printLogger.SetSubmitTime(submitTime);
                    // The logged total is grand_total plus rounding_amount; a null order_list is
                    // logged as zero items.
                    printLogger.SetTransactionInfo(TransactionReceipt.order_list?.Count ?? 0, TransactionReceipt.grand_total + TransactionReceipt.rounding_amount);
                    printReceipt.logger = printLogger;
                    // The copy flag and print counter are reset so the new receipt prints as an
                    // original.
                    isReceiptCopied = false;
                    PrintCounter = 0;
                    PrintReceiptOffScreen(printReceipt);
                    PrintOrderReceiptOffScreen(false, QueueNumber);
                    PublishOrderUpdateStock(TransactionReceipt, CurrentCoupons);
                    // Take-home orders need an enabled printer with both pause-sale and take-home
                    // turned on, or at least one kitchen display. printerTakeHome is a lazy query,
                    // so each Count() re-evaluates PrinterList.
                    if (isTakeHome())
                    {
                        var printerTakeHome = PrinterList.Where(printer => printer.isEnablePrinter == true && printer.isEnablePauseSale && printer.isEnableTakeHome);
                        if (printerTakeHome.Count() > 0 || KitchenDisplayList.Count > 0)
                        {
                            // The ticket queue number stays 0 unless pause-sale queuing is on;
                            // then it either reuses QueueNumber or runs a new number.
                            var queueNumber = 0;
                            if (SolveNorettings.isEnableQueuePauseSale)
                            {
                                if (isUseQueuePauseSale)
                                {
                                    queueNumber = QueueNumber;
                                }
                                else
                                {
                                    queueNumber = await OnRunPauseSaleQueueNumber();
                                }
                            }
                            var result = GeneratePauseSale(TransactionReceipt, queueNumber, null);
                            var pauseSale = result.pauseSale;
                            var productList = result.productList;
                            // The pause sale is linked to the receipt code so the kitchen ticket
                            // can be matched to the bill.
                            pauseSale.reference_receipt_code = TransactionReceipt.code;
                            if (printerTakeHome.Count() > 0)
                            {
                                AddQueueTakeHomePrinterList(pauseSale, productList);
                            }
                            if (KitchenDisplayList.Count > 0)
                            {
                                // The kitchen ticket is queued and the timer is enabled so it gets
                                // sent.
                                KitchenPauseSales.Add(new KitchenPauseSale { orders = productList, currentPauseSale = pauseSale, action = ActionKitchenType.None.Value, queue = $"{queueNumber}" });
                                timerKitchenPauseSale.IsEnabled = true;
                            }
                        }
                    }
                    else if (isAtStore())
                    {
                        // At-store orders print only when an enabled printer has order printing
                        // turned on.
                        var printerOrder = PrinterList.Where(printer => printer.isEnablePrinter == true && printer.isEnableOrder);
                        if (printerOrder.Count() > 0)
                        {
                            // With no held product list, a new pause sale is generated. Otherwise
                            // the held TmpPauseSale is reused, tagged with the receipt code and
                            // given products taken from the receipt.
                            if (string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
                            {
                                var queueNumber = 0;
                                if (SolveNorettings.isEnableQueuePauseSale)
                                {
                                    if (isUseQueuePauseSale)
                                    {
                                        queueNumber = QueueNumber;
                                    }
                                    else
                                    {
                                        queueNumber = await OnRunPauseSaleQueueNumber();
                                    }
                                }
                                var result = GeneratePauseSale(TransactionReceipt, queueNumber, null);
                                var pauseSale = result.pauseSale;
                                var productList = result.productList;
                                pauseSale.reference_receipt_code = TransactionReceipt.code;
                                AddQueuePrinterList(pauseSale, productList);
                            }
                            else
                            {
                                TmpPauseSale.reference_receipt_code = TransactionReceipt.code;
                                var productList = Utility.Instance.DeserializeObjectList<Product>(Utility.Instance.SerializeObject(TransactionReceipt.order_list));
                                AddQueuePrinterList(TmpPauseSale, productList);
                            }
                        }
                    }
                    // Stickers print automatically only when the sticker setting asks for it,
                    // using the current QueueNumber.
                    if (Utility.Instance.OrderStickerSetting.isAutoPrint)
                    {
                        PrintLabelStickerNormal(TransactionReceipt, QueueNumber);
                    }
                }
                else if (isOBLAREXChildMode() || isPrivateChildMode())
                {
                    // A sale waiting for update sends to the split-payment topic for its table. A
                    // held TmpPauseSale sends to the pay-all topic for its table. With neither,
                    // the pay-all topic for table -1 is used with an empty data list. In every
                    // case the transaction and coupons travel in the body.
                    if (PauseSaleWaitUpdate != null && !string.IsNullOrWhiteSpace(PauseSaleWaitUpdate.product_list))
                    {
                        var ticketId = Utility.Instance.GetTicketID();
                        var pauseSaleLite = Utility.Instance.ConvertPauseSaleToPauseSaleLite(PauseSaleWaitUpdate, StaffData);
                        InfoResponseMQTTList<PauseSaleMQTT> mqttBodyModel = new InfoResponseMQTTList<PauseSaleMQTT>()
                        {
                            topic = $"{PauseSaleWaitUpdate.table_no}/payment/split/request",
                            success = 1,
                            platform = "windows",
                            version = Utility.Instance.Version,
                            device_name = SolveNorettings.DeviceName,
                            ticket_id = ticketId,
                            transaction_id = Utility.Instance.GetTransactionID(),
                            data = new List<PauseSaleMQTT>() { pauseSaleLite },
                            from = new List<int>(),
                            to = new List<int>(),
                            dbname = SolveNorettings.DBName,
                            transaction = TransactionReceipt,
                            current_coupons = CurrentCoupons
                        };
                        // LastTopic and LastDataForMQTT are stored before the publish, and the
                        // MQTT timeout starts right after it.
                        LastTopic = mqttBodyModel.topic;
                        LastDataForMQTT = mqttBodyModel;
                        _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(mqttBodyModel);
                        StartMqttTimeout();
                        WriteLogFileLites(mqttBodyModel, mqttBodyModel.topic);
                    }
                    else if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
                    {
                        var ticketId = Utility.Instance.GetTicketID();
                        var pauseSaleLite = Utility.Instance.ConvertPauseSaleToPauseSaleLite(TmpPauseSale, StaffData);
                        InfoResponseMQTTList<PauseSaleMQTT> mqttBodyModel = new InfoResponseMQTTList<PauseSaleMQTT>()
                        {
                            topic = $"{TmpPauseSale.table_no}/payment/all/request",
                            success = 1,
                            platform = "windows",
                            version = Utility.Instance.Version,
                            device_name = SolveNorettings.DeviceName,
                            ticket_id = ticketId,
                            transaction_id = Utility.Instance.GetTransactionID(),
                            data = new List<PauseSaleMQTT>() { pauseSaleLite },
                            from = new List<int>(),
                            to = new List<int>(),
                            dbname = SolveNorettings.DBName,
                            transaction = TransactionReceipt,
                            current_coupons = CurrentCoupons
                        };
                        LastTopic = mqttBodyModel.topic;
                        LastDataForMQTT = mqttBodyModel;
                        _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(mqttBodyModel);
                        StartMqttTimeout();
                        WriteLogFileLites(mqttBodyModel, mqttBodyModel.topic);
                    }
                    else 
                    {
                        var ticketId = Utility.Instance.GetTicketID();
                        InfoResponseMQTTList<PauseSaleMQTT> mqttBodyModel = new InfoResponseMQTTList<PauseSaleMQTT>()
                        {
                            topic = $"-1/payment/all/request",
                            success = 1,
                            platform = "windows",
                            version = Utility.Instance.Version,
                            device_name = SolveNorettings.DeviceName,
                            ticket_id = ticketId,
                            transaction_id = Utility.Instance.GetTransactionID(),
                            data = new List<PauseSaleMQTT>(),
                            from = new List<int>(),
                            to = new List<int>(),
                            dbname = SolveNorettings.DBName,
                            transaction = TransactionReceipt,
                            current_coupons = CurrentCoupons
                        };
                        LastTopic = mqttBodyModel.topic;
                        LastDataForMQTT = mqttBodyModel;
                        _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(mqttBodyModel);
                        StartMqttTimeout();
                        WriteLogFileLites(mqttBodyModel, mqttBodyModel.topic);
                    }
                }
            }
            else
            {
                // Outside restaurant mode, a new receipt queue number is generated here, before
                // the receipt is built, so the printed receipt carries it.
                var isRunQueueNumber = !isUseQueuePauseSale ? isEnableQueueReceipt : false;
                if (isRunQueueNumber)
                {
                    QueueNumber = await OnRunQueueNumber();
                    await Task.Delay(50);
                }
                isReceiptCopied = false;
                PrintCounter = 0;
                // TransactionDateTime is cleared before printing.
                TransactionDateTime = "";
                var printReceipt = new PrintReceipt()
                {
                    id = !string.IsNullOrWhiteSpace(TransactionReceipt.codeTmp) ? TransactionReceipt.codeTmp : TransactionReceipt.code,
                    transaction = TransactionReceipt,
                    type = PrintReceiptType.Receipt,
                    isRunQueueNumber = isRunQueueNumber,
                    queueNumber = QueueNumber,
                    isReceiptCopied = false
                };
                var printLogger = new PrintJobLogger(printReceipt.id, printReceipt.type.ToString());
                printLogger.SetSubmitTime(submitTime);
                printLogger.SetTransactionInfo(TransactionReceipt.order_list?.Count ?? 0, TransactionReceipt.grand_total + TransactionReceipt.rounding_amount);
                printReceipt.logger = printLogger;
                PrintReceiptOffScreen(printReceipt);
                // The stored weight reading is cleared after the receipt is sent to print, so it
                // cannot carry into the next sale.
                Utility.Instance.WeightInfo = null;
                PrintOrderReceiptOffScreen(false, QueueNumber);
                if (Utility.Instance.OrderStickerSetting.isAutoPrint)
                {
                    PrintLabelStickerNormal(TransactionReceipt, QueueNumber);
                }
            }
            // Child-mode devices stop here, so the order clear, success dialog, video end, kiosk
            // reset and loading hide below do not run for them in this method.
            if (isOBLAREXChildMode() || isPrivateChildMode()) { return; }
            // The order queue number runs only when queue ordering is enabled and the caller did
            // not pass isOrderUseQueuePauseSale.
            var isRunOrderQueueNumber = !isOrderUseQueuePauseSale ? isEnableQueueOrder : false;
            if (isRunOrderQueueNumber)
            {
                OnRunOrderQueueNumber();
            }
            // ReceiptComment is saved and restored around the clear, so the note survives into the
            // next sale.
            var note = ReceiptComment;
            OnClearOrderAllForTransactionSuccess();
            ReceiptComment = note;
            ShowSuccessDialog(TransactionReceipt, segmentDetails, QueueNumber);
            // Offline receipts are named TMP-ABB- plus the temporary code; server-confirmed ones
            // are named ABB- plus the receipt code.
            var fileName = !string.IsNullOrEmpty(TransactionReceipt.codeTmp) ? $"TMP-ABB-{TransactionReceipt.codeTmp}" : $"ABB-{TransactionReceipt.code}";
            EndRecordVideo(fileName);
            PublishSOLVENORhowCloseDialogActivity();
            // Kiosk mode goes back to ordering status and is marked not ready for sale.
            if (isKioskMode)
            {
                KioskStatus = "order";
                UpdateSaleReadyForKioskStatus(false);
            }
            if (SolveNorettings.isEnableRestaurant)
            {
                if (isOBLAREXChildMode() || isPrivateChildMode())
                {
                    if (LastDataForMQTT == null)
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

            // The comment is matched exactly and case-sensitively against English and Thai
            // literals and the template's first and second quick notes; any other comment records
            // no analytics event.
            if (transaction.comment.Equals("At Store") || transaction.comment.Equals("ทานที่ร้าน") || transaction.comment.Equals(TemplatePauseSale.quick_note_one.value))
            {
                Analytics.TrackEvent("RestaurantView", new Dictionary<string, string> { { "EventAction", "AtStore" } });
            }
            else if (transaction.comment.Equals("Take Home") || transaction.comment.Equals("สั่งกลับบ้าน") || transaction.comment.Equals(TemplatePauseSale.quick_note_two.value))
            {
                Analytics.TrackEvent("RestaurantView", new Dictionary<string, string> { { "EventAction", "TakeHome" } });
            }
            }
            catch (Exception ex)
            {
                // On any exception, the error is logged and the cart is cleared, whether the throw
                // came before or after the sale was sent or queued. The receipt note is kept, and
                // the exception message is shown to the user.
                _log.Information($"Numpad Dialog Send Transaction End => ERROR: {ex.Message}");
                _logError.Error(ex, ex.Message);
                var note = ReceiptComment;
                OnClearOrderAllForTransactionSuccess();
                ReceiptComment = note;
                HideLoading();
                await Utility.Instance.ShowAlertDialogAsync(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
            }
            finally
            {
                // Runs on every exit, the early returns included, so the next submission is not
                // blocked.
                Utility.Instance.isProcessingTransaction = false;
            }
        }
    }
}
