/*
 * Handles two flows that share the view model's state: locking the screen and applying an order
 * that was paid on another device. Locking needs payment to be enabled. With no passcode stored,
 * it opens a passcode-creation view on the shop dialog host. Otherwise it opens the lock screen
 * dialog and, on unlock, restores the staff member and may clear the current order. A paid order
 * deducts stock from `BaseProductList` and raises out-of-stock notifications. It then reloads the
 * product cache, removes the matching pause sale and resolves a queue number. Last, it publishes
 * an MQTT response event and prints the receipt without waiting for the printer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Views;
using MaterialDesignThemes.Wpf;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region DoLogout Command
        /// <summary>
        /// Does nothing when payment is disabled or a lock screen dialog is already open. Popups
        /// are hidden before either of those dialogs is shown.
        /// </summary>
        async private void OnLockScreenProcess()
        {
            if (!isEnablePayment)
                return;

            // Hide popups
            HideFooterMenuPopup();
            HidePopup();

            // Check if LockScreen dialog is already open to prevent multiple instances
            if (LockScreenViewModel.IsDialogOpen)
            {
                // Dialog already open, ignore this request
                return;
            }

            // A passcode must exist before the lock screen can be used, so the user is sent to
            // create one first.
            if (string.IsNullOrWhiteSpace(SolveNorettings.PassCode))
            {
                var view = new CreatePassCodeView
                {
                    DataContext = new CreatePassCodeViewModel(_regionManager, _dialogService)
                };

                // Closes any open dialog first, because `DialogHost.Show` throws if the host
                // already has a dialog open.
                DialogHost.CloseDialogCommand.Execute(null, null);

                var result = await DialogHost.Show(view, SHOP_DIALOG_HOST);

                // Only a boolean `true` result closes the dialog again; a cancelled or null result
                // leaves things as they are.
                if (result is bool ischeckPasscode && ischeckPasscode)
                {
                    DialogHost.CloseDialogCommand.Execute(null, null);
                }
            }
            else
            {
                // Tells the lock screen which page to return to; in shop mode the current tab
                // index is passed as well.
                DialogParameters p = new DialogParameters();
                if (isShopMode)
                {
                    p.Add("InitialPage", "NativeShopPage");
                    p.Add("SelectedTabIndex", SelectedTabIndex);
                }
                else
                {
                    p.Add("InitialPage", "WebviewPage");
                }

                // The callback runs when the dialog closes. `_isActionPerformed` is reset whatever
                // the result, and the other state changes happen only on OK.
                _dialogService.ShowDialogSafe("LockScreenView", p, result =>
                {
                    // Reset isActionPerformed, after user already: Logout
                    _isActionPerformed = false;

                    if (result.Result == ButtonResult.OK)
                    {
                        // The selected staff member is replaced only when the dialog returned a
                        // non-null `UnlockedStaff`.
                        if (result.Parameters.ContainsKey("UnlockedStaff"))
                        {
                            Staff unlockedStaff = result.Parameters.GetValue<Staff>("UnlockedStaff");
                            if (unlockedStaff != null)
                            {
                                SelectedActualStaff = unlockedStaff;
                                FromPage = "LockScreenView";
                            }
                        }

                        // The order is cleared only on a successful unlock and only when this
                        // setting is enabled.
                        if (SolveNorettings.ExtraSettingsObj.autoClearOrderWhenLockScreen)
                        {
                            OnClearOrderAll("normal");
                        }
                    }
                });
            }
            // Analytics are sent for both the passcode and lock screen branches, but not after the
            // early returns.
            SendTrackAnlytics("LockScreen", "LeftView");
        }
        #endregion

        // Fire-and-forget helper: print errors are logged but never propagated to the caller.
        async void PrintReceiptOffScreen(PrintReceipt receipt)
        {
            try
            {
                // Any exception from printing is logged here and not rethrown. Nothing is logged
                // when `_logError` is null.
                await PrintReceiptOffScreenAsync(receipt);
            }
            catch (Exception ex)
            {
                _logError?.Error(ex, $"[PRINT-FIRE-FORGET] {ex.Message}");
            }
        }

        /// <summary>
        /// An explicit `tableNo` overrides the table number in `responseList.data`. A non-empty
        /// `topic` picks the request/response reply event; otherwise the older event is used.
        /// </summary>
        async void ReceiveOrderUpdateStock(InfoResponseMQTTList<PauseSale> responseList, int tableNo = -1, string topic = null)
        {
            try
            {
                var transaction = responseList.transaction;
                var print_receipt = responseList.print_receipt;
                var open_cashdrawer = responseList.open_cashdrawer;
                var orderList = transaction.order_list;

                var MobileNotifications = new List<MQTTNotification>();

                foreach (var order in orderList)
                {
                    // Order lines whose `_id` has no match in `BaseProductList` are skipped: no
                    // stock change and no notification.
                    var i = BaseProductList.FindIndex(p => p._id.Equals(order._id));

                    if (i >= 0)
                    {
                        // Each serial number in the order removes one matching entry and lowers
                        // stock by one. Serials with no match leave the stock unchanged.
                        if (order.status_serial_number)
                        {
                            foreach (var serial_number in order.serial_numbers)
                            {
                                // Comparison ignores spaces and case, so "AB 12" matches "ab12".
                                // The index is taken from a list copy but used on the original,
                                // which works because `ToList` keeps the same order.
                                var j = BaseProductList[i].serial_numbers.ToList().FindIndex(s =>
                                {
                                    var now_sn = s.serial_number.Replace(" ", "").ToLower();
                                    var mqtt_sn = serial_number.serial_number.Replace(" ", "").ToLower();
                                    return now_sn.Equals(mqtt_sn);
                                });

                                if (j >= 0)
                                {
                                    BaseProductList[i].serial_numbers.RemoveAt(j);
                                    BaseProductList[i].stock = BaseProductList[i].stock.Subtract(1).ToDouble();
                                }
                            }
                        }
                        else
                        {
                            if (order.attribute_status)
                            {
                                // Only the first SKU of the order line is passed for the stock
                                // adjustment.
                                AdjustStockBalanceForSKU(BaseProductList[i], order.sku_list[0], "sell");
                            }
                            else
                            {
                                BaseProductList[i].stock = BaseProductList[i].stock.Subtract(order.stock).ToDouble();
                            }
                        }

                        var product = BaseProductList[i];
                        // One notification is built for each matched order line whose product ends
                        // at zero or below. Two lines for the same product can therefore produce
                        // two notifications.
                        if (product.stock <= 0)
                        {
                            // สต๊อกหมด
                            var NotificationStock = new MQTTNotification()
                            {
                                id = Guid.NewGuid().ToString(),
                                ver = "1.0",
                                command = "noti",
                                category = "stock",
                                subcategory = "outOfStock",
                                title = "สต๊อกหมด",
                                subtitle = $"รหัส:{product.code} ชื่อ:{product.name}",
                                detail = "-",
                                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                                read = false
                            };
                            MobileNotifications.Add(NotificationStock);
                        }
                    }
                }

                // Notifications are saved, sent and loaded only when at least one was built.
                if (MobileNotifications.Count > 0)
                {
                    await SaveAndSendNotificaionToClientDevice(MobileNotifications);
                    OnLoadNotification(MobileNotifications);
                }

                try
                {
                    // A cache reload failure is logged and does not stop the rest of the flow.
                    await Task.Run(() => _repository.ReloadProductCachedListAsync());
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }

                var data = responseList.data;
                // Example: a `tableNo` of 5 gives table 5. A `tableNo` of -1 with
                // `data[0].table_no` of 3 gives 3. With neither, the lookup uses -1.
                int table = -1;
                if (tableNo > -1)
                {
                    table = tableNo;
                }
                else if (data?.Count > 0)
                {
                    table = responseList.data[0].table_no;
                }

                var pauseSale = await PauseSaleHelper.Instance.GetByTableNo(table, "");

                if (pauseSale != null)
                {
                    // The pause sale's discount coupon is restored before the pause sale is
                    // deleted. The pause sale count then drops by one and the updated list is
                    // published.
                    ShopHelper.Instance.HandleRestoreDiscountCoupon(pauseSale.discount_coupon, PromotionList, new List<DiscountExtra>(), new Dictionary<string, string>());
                    await PauseSaleHelper.Instance.Delete(pauseSale, null);
                    UpdatePauseSaleCount(-1);
                    PublishPauseSaleAll("");

                    // The success toast names the sending device when one is given, and labels the
                    // order as a table in Restaurant mode.
                    var mqttPrefix = string.IsNullOrWhiteSpace(responseList.device_name)
                                   ? ""
                                   : $"จาก: {responseList.device_name}\n";
                    var orderHeaderField = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ:" : "ชื่อบิล:";
                    ToastMessage(mqttPrefix + $"{orderHeaderField} {pauseSale.name} ชำระเงินเรียบร้อย!!", true, "success");
                }

                int queue_receipt = 0;
                // The pause-sale queue is used only when all three settings are enabled.
                var usePausesaleQueue = SolveNorettings.isEnableQueueReceipt
                    && SolveNorettings.isUseQueuePauseSale
                    && SolveNorettings.isEnableQueuePauseSale;

                // In that mode the pause sale's own queue number is reused, or a new pause-sale
                // number is run when no pause sale was found. Otherwise a new receipt queue number
                // is always run.
                if (usePausesaleQueue)
                {
                    if (pauseSale != null)
                    {
                        queue_receipt = pauseSale.queue_number;
                    }
                    else
                    {
                        queue_receipt = await OnRunPauseSaleQueueNumber();
                    }
                }
                else
                {
                    queue_receipt = await OnRunQueueNumber();
                }

                if (!string.IsNullOrWhiteSpace(topic))
                {
                    // Example: in pause-sale queue mode both values equal `queue_receipt`.
                    // Otherwise it is the pause sale's number, or 0 when there is no pause sale.
                    var resolvedPauseSaleQueue = usePausesaleQueue
                        ? queue_receipt
                        : (pauseSale?.queue_number ?? 0);

                    LogQueueDiag(
                        "ReceiveOrderUpdateStock",
                        $"SEND queue_receipt={queue_receipt} queue_pausesale={resolvedPauseSaleQueue} isUseQueuePauseSale={usePausesaleQueue} txn={responseList.transaction_id} topic={topic}");

                    // The reply topic is the request topic with every "request" replaced by
                    // "response".
                    _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(new MQTTTResponse<object>
                    {
                        topic = topic.Replace("request", "response"),
                        transaction_id = responseList.transaction_id,
                        queue_receipt = queue_receipt,
                        queue_pausesale = resolvedPauseSaleQueue
                    });
                }
                else
                {
                    // Without a topic, the whole response list is published on the older event.
                    _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                }

                if (print_receipt)
                {
                    var type = PrintReceiptType.Receipt;

                    // `isRunQueueNumber` is false because the queue number was already resolved
                    // above.
                    var receipt = new PrintReceipt
                    {
                        id = transaction.code,
                        transaction = transaction,
                        type = type,
                        isRunQueueNumber = false,
                        queueNumber = queue_receipt,
                        isOpenCashdrawer = open_cashdrawer
                    };

                    // The print logger records the number of order lines and the grand total plus
                    // rounding.
                    var mqttLogger = new PrintJobLogger(receipt.id, receipt.type.ToString());
                    mqttLogger.SetTransactionInfo(
                        transaction.order_list != null ? transaction.order_list.Count : 0,
                        transaction.grand_total + transaction.rounding_amount);
                    receipt.logger = mqttLogger;

                    // Printing starts without being awaited, so this method finishes while the job
                    // may still be running.
                    PrintReceiptOffScreen(receipt);
                }

                transaction = null;
                MobileNotifications = null;
            }
            catch (Exception ex)
            {
                // Any failure logs the error and shows an alert. Steps that already ran, such as
                // stock deductions or the pause sale deletion, are not undone.
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }
    }
}
