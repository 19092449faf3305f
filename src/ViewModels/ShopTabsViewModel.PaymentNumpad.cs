/*
 * Runs the checkout step of the shop tab: it opens the payment numpad dialogs for a normal sale, a
 * multiple (split) payment and kiosk self-payment, then passes the dialog results on to
 * submission. OnOpenNumpadForSale is the entry point. It checks the restaurant and cashier
 * settings, permission, an empty cart and unsent MQTT data. It then goes either straight to
 * OpenNumPad or, in kiosk mode, through the receiving-method dialog and OpenKioskPaymentChoices.
 * OpenNumPad can hand over to OpenNumpadMultiplePayForSale. The methods share view-model state
 * such as currentNumpadIndex, the reload types, _isActionPerformed and the queue numbers.
 */
using Dapper;
using Microsoft.Win32;
using Newtonsoft.Json;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : Prism.Mvvm.BindableBase, Prism.Regions.INavigationAware, Prism.Regions.IRegionMemberLifetime
    {
        /// <summary>
        /// Sets the flag when any one of three conditions holds: the held sale has a non-blank
        /// sub_table_list, Utility.Instance.latestSubTableNo is not "-1", or the held sale's
        /// table_no is above 0. When PauseSaleWaitUpdate is null, the first and third checks are
        /// false, so only latestSubTableNo can set it.
        /// </summary>
        private void UpdateIsEditingSplitPaymentPausesale()
        {
            IsEditingSplitPaymentPausesale =
                (PauseSaleWaitUpdate != null &&
                 !string.IsNullOrWhiteSpace(PauseSaleWaitUpdate.sub_table_list)) ||
                Utility.Instance.latestSubTableNo != "-1" ||
                PauseSaleWaitUpdate?.table_no > 0;
        }


        /// <summary>
        /// Opens NumpadForCreditSaleView with isMultiplePay set, so one sale can be paid with
        /// several segments. It is reached from NumpadForSaleView when that dialog returns Ignore
        /// with AddMoreInfoType "MultiplePay", and it receives the same action string.
        /// </summary>
        private void OpenNumpadMultiplePayForSale(string action = "")
        {
            try
            {
                // Without shop_access permission, nothing below runs and no dialog opens.
                if (this.CheckPermission(this.Permission?.shop_access ?? false))
                {
                    //ถ้าไม่มีสินค้าในตะกร้าเลย
                    if (OrderProductList.Count == 0)
                    {
                        // An empty cart only shows a warning toast, and no dialog opens.
                        notifier.ShowWarning("DialogConfirmOrderEmpty".Translate());
                        return;
                    }

                    // In restaurant mode, when LastDataForMQTT is still set and this device runs
                    // in one of the two child modes, payment is blocked until that data has been
                    // resent to the main device.
                    if (SolveNorettings.isEnableRestaurant)
                    {
                        if (LastDataForMQTT != null)
                        {
                            bool isHaveToCheckLastData = (this.isOBLAREXChildMode() || this.isPrivateChildMode());
                            if (isHaveToCheckLastData)
                            {
                                WriteLogFileLites(LastDataForMQTT, "MQTT Send Data Fail OpenNumpadMultiplePayForSale");
                                string lastDataTopicName = getLastDataTopicName();
                                Utility.Instance.ShowConfirmDialog("การเชื่อมต่อกับเครื่องหลักมีปัญหา", $"กรุณาตรวจสอบการเชื่อมต่อ และทำซิงค์ข้อมูล \"{lastDataTopicName}\" ใหม่อีกครั้ง", "ซิงค์ข้อมูล", "ยกเลิก", SHOP_DIALOG_HOST, (result) =>
                                {
                                    if (result)
                                    {
                                        // The loading indicator is shown before the resend is
                                        // published, and the MQTT timeout starts after it.
                                        ShowLoading();
                                        _ea.GetEvent<Model.MQTTClientWithBodyRequestSentEvent>()
                                         .Publish(LastDataForMQTT);

                                        StartMqttTimeout();
                                    }
                                });
                                // Returns whatever the user answers, so the payment dialog never
                                // opens on this call even after a resend.
                                return;
                            }
                        }
                    }

                    // Writes the cart and totals to the log on a thread-pool task so that
                    // serializing them does not hold up opening the dialog.
                    Task.Run(() =>
                    {
                        var str = Utility.Instance.SerializeAndChangeTypeList<List<OrderLite>>(Utility.Instance.SerializeObject<Product>(OrderProductList));
                        _log.Information("Numpad Credit Dialog Order List => " + str + "\n");
                        _log.Information($"Numpad Credit Dialog Transaction => discount all: {DiscountAll}, totalPaid: {TotalPaid}, rounding: {RoundingAmount}, staff: {SelectedActualStaff?._id}, member: {SelectedMember?._id}");
                    });

                    var d = new DialogParameters();
                    d.Add("ValueNumpad", 0);
                    // The credit dialog receives the amount due as
                    // TotalPaid.Addition(RoundingAmount), converted to double, under the key
                    // "TotalPaid".
                    d.Add("TotalPaid", TotalPaid.Addition(RoundingAmount).ToDouble());
                    d.Add("BankAccountList", this.BankAccountList);
                    d.Add("OnlinePaymentList", this.OnlinePaymentList);
                    d.Add("CreditCardList", this.CreditCardList);
                    d.Add("BankList", this.BankList);
                    d.Add("FoodDeliveryList", this.FoodDeliveryList);
                    d.Add("SelectedMember", this.SelectedMember);
                    d.Add("isMultiplePay", true);
                    d.Add("ShopSetting", this.ShopSetting);
                    d.Add("PackageBalance", this.PackageBalance);
                    d.Add("isEnableAvoidVat", isEnableAvoidVat);
                    d.Add("EDCPaymentList", this.EDCPaymentList);
                    d.Add("isEDCConnected", this.isEDCConnected);
                    // Passes on the tab index that OpenNumPad last stored, so the credit dialog
                    // can open on the same payment tab.
                    d.Add("currentNumpadIndex", currentNumpadIndex);
                    d.Add("NoteReceiptCount", note_in_receipt.Count);
                    // ToList gives the dialog its own list instance, so changes to the dialog's
                    // list do not change OrderProductList itself.
                    d.Add("OrderProductList", this.OrderProductList.ToList());

                    _dialogService.ShowDialogSafe("NumpadForCreditSaleView", d, async r =>
                    {
                        if (r.Result == ButtonResult.OK)
                        {
                            // The order list returned by the dialog, not OrderProductList, is what
                            // gets checked for serials and submitted.
                            var orders = r.Parameters.GetValue<List<Product>>("orders");
                            var segmentDetailMulti = r.Parameters.GetValue<List<SegmentDetail>>("SegmentDetailMulti");
                            bool useQueuePauseSale = false;
                            // The receipt queue number is resolved only when all three queue
                            // settings are on. The sources are tried in this order: the in-sale
                            // bill (TmpPauseSale with a product_list), then the held bill or table
                            // (PauseSaleWaitUpdate with createAt), then a new number from
                            // OnRunPauseSaleQueueNumber.
                            if (SolveNorettings.isEnableQueueReceipt)
                            {
                                if (SolveNorettings.isUseQueuePauseSale)
                                {
                                    if (SolveNorettings.isEnableQueuePauseSale)
                                    {
                                        if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
                                        {
                                            //นี้คือ การเรียกใช้ จาก Dialog สร้างบิลระหว่างขาย (ปุ่มเลือกใช้ในจอแรก) 
                                            this.QueueNumber = TmpPauseSale.queue_number;
                                            // Each of the three inner branches sets
                                            // useQueuePauseSale, so it is false only when a queue
                                            // setting is off.
                                            useQueuePauseSale = true;
                                        }
                                        else if (PauseSaleWaitUpdate != null && !string.IsNullOrWhiteSpace(PauseSaleWaitUpdate.createAt))
                                        {
                                            //นี้คือ การเรียกใช้ จาก การพักบิล หรือ โต๊ะ
                                            this.QueueNumber = PauseSaleWaitUpdate.queue_number;
                                            useQueuePauseSale = true;
                                        }
                                        else
                                        {
                                            //นี้คือ การเรียกใช้ จาก Dialog สร้างบิลระหว่างขาย (ปุ่มเลือกใช้ในจอแรกแล้วกดปิด dialog) 
                                            var queueNumber = await OnRunPauseSaleQueueNumber();
                                            this.QueueNumber = queueNumber;
                                            useQueuePauseSale = true;
                                        }
                                    }
                                }
                            }

                            // The order queue number follows the same three settings pattern. When
                            // a receipt queue number was already resolved, it reuses that number,
                            // so the order and the receipt share one value.
                            bool isOrderUseQueuePauseSale = false;
                            if (SolveNorettings.isEnableQueueOrder)
                            {
                                if (SolveNorettings.isOrderUseQueuePauseSale)
                                {
                                    if (SolveNorettings.isEnableQueuePauseSale)
                                    {
                                        if (useQueuePauseSale)
                                        {
                                            //ใช้ queueNumber เดียวกัน กั บ prop QueueNumber
                                            this.OrderQueueNumber = this.QueueNumber;
                                            isOrderUseQueuePauseSale = true;
                                        }
                                        else
                                        {
                                            // Reached only when the receipt path did not run. It
                                            // uses the same source order, so
                                            // OnRunPauseSaleQueueNumber is called here only when
                                            // the receipt path did not already call it.
                                            if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
                                            {
                                                //นี้คือ การเรียกใช้ จาก Dialog สร้างบิลระหว่างขาย (ปุ่มเลือกใช้ในจอแรก) 
                                                this.OrderQueueNumber = TmpPauseSale.queue_number;
                                                isOrderUseQueuePauseSale = true;
                                            }
                                            else if (PauseSaleWaitUpdate != null && !string.IsNullOrWhiteSpace(PauseSaleWaitUpdate.createAt))
                                            {
                                                //นี้คือ การเรียกใช้ จาก การพักบิล หรือ โต๊ะ
                                                this.OrderQueueNumber = PauseSaleWaitUpdate.queue_number;
                                                isOrderUseQueuePauseSale = true;
                                            }
                                            else
                                            {
                                                //นี้คือ การเรียกใช้ จาก Dialog สร้างบิลระหว่างขาย (ปุ่มเลือกใช้ในจอแรกแล้วกดปิด dialog) 
                                                var queueNumber = await OnRunPauseSaleQueueNumber();
                                                this.OrderQueueNumber = queueNumber;
                                                isOrderUseQueuePauseSale = true;
                                            }
                                        }
                                    }
                                }
                            }
                            // These two calls and the receipt-type reset run before the serial
                            // check. They have already taken effect if the serial confirmation
                            // below is declined.
                            RemoveItemPauseSale();
                            UpdateItemSplitPaymentPauseSale();
                            PrintReceiptType = PrintReceiptType.Receipt;

                            // When any ordered item has a serial problem, only the first one is
                            // named in the confirmation. Confirming still submits the whole order,
                            // and declining leaves the sale unsubmitted.
                            var serialError = ShopHelper.Instance.CheckSerialError(orders);
                            if (serialError.Count > 0)
                            {
                                var prod = serialError[0].product;
                                Utility.Instance.ShowConfirmDialog("DialogConfirmErrorCommonTitle".Translate(), string.Format("DialogConfirmAddSerialToCartContent".Translate(), prod.name), "DialogConfirmBtn".Translate(), "DialogCancelBtn".Translate(), SHOP_DIALOG_HOST, async (result) =>
                                {
                                    if (result)
                                    {
                                        await OnSubmitTransactionAsync(orders, segmentDetailMulti, useQueuePauseSale, isOrderUseQueuePauseSale);
                                    }
                                });
                            }
                            else
                            {
                                // With no serial problems, the transaction is submitted straight
                                // away with the resolved queue flags.
                                await OnSubmitTransactionAsync(orders, segmentDetailMulti, useQueuePauseSale, isOrderUseQueuePauseSale);
                            }
                        }
                        else
                        if (r.Result == ButtonResult.Cancel || r.Result == ButtonResult.None)
                        {
                            // On Cancel or None, the cart is cleared only when the caller passed
                            // "clear". Any other action keeps the cart.
                            if (action.Equals("clear"))
                            {
                                this.OnClearOrderAll("normal");
                            }
                        }
                    });
                }
            }
            catch (Exception e)
            {
                // Exceptions raised while preparing or opening the dialog are logged and shown in
                // an alert on the shop dialog host.
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Call back OnOpenNumpadForSale
        /// </summary>
        /// <param name="action"></param>
        private void OnOpenNumpadForSale(string action = "", bool keepCurrentTab = false)
        {
            // _isActionPerformed is a re-entry guard that holds only while this method runs. The
            // finally block resets it on every early return as well.
            if (_isActionPerformed)
            {
                return;
            }
            _isActionPerformed = true;
            try
            {
                // Restaurant mode without cashier mode never opens payment here. Only kiosk mode
                // also gets an alert explaining why.
                if (this.SolveNorettings.isEnableRestaurant == true 
                    && this.SolveNorettings.isEnableCashier == false)
                {
                    if (isKioskMode == true)
                    {
                        Utility.Instance.ShowAlertDialogAsync(
                            "Error",
                            "For Kiosk mode, please enable Cashier mode in restaurant settings.",
                            "",
                            SHOP_DIALOG_HOST);
                    }
                    return;
                }

                // The permission, empty-cart and unsent-MQTT checks below work as in
                // OpenNumpadMultiplePayForSale, with a different log label.
                if (this.CheckPermission(this.Permission?.shop_access ?? false))
                {
                    //ถ้าไม่มีสินค้าในตะกร้าเลย
                    if (OrderProductList.Count == 0)
                    {
                        notifier.ShowWarning("DialogConfirmOrderEmpty".Translate());
                        return;
                    }


                    if (this.SolveNorettings.isEnableRestaurant == true)
                    {
                        if (LastDataForMQTT != null)
                        {
                            bool isHaveToCheckLastData = (this.isOBLAREXChildMode() || this.isPrivateChildMode());
                            if (isHaveToCheckLastData)
                            {
                                WriteLogFileLites(LastDataForMQTT, "MQTT Send Data Fail OnOpenNumpadForSale");
                                string lastDataTopicName = getLastDataTopicName();
                                Utility.Instance.ShowConfirmDialog("การเชื่อมต่อกับเครื่องหลักมีปัญหา", $"กรุณาตรวจสอบการเชื่อมต่อ และทำซิงค์ข้อมูล \"{lastDataTopicName}\" ใหม่อีกครั้ง", "ซิงค์ข้อมูล", "ยกเลิก", SHOP_DIALOG_HOST, (result) =>
                                {
                                    if (result)
                                    {
                                        ShowLoading();
                                        _ea.GetEvent<Model.MQTTClientWithBodyRequestSentEvent>()
                                         .Publish(LastDataForMQTT);

                                        StartMqttTimeout();
                                    }
                                });
                                return;
                            }
                        }
                    }

                    Task.Run(() =>
                    {
                        var str = Utility.Instance.SerializeAndChangeTypeList<List<OrderLite>>(Utility.Instance.SerializeObject<Product>(OrderProductList));
                        _log.Information("Numpad Dialog Order List => " + str + "\n");
                        _log.Information($"Numpad Dialog Transaction => discount all: {DiscountAll}, totalPaid: {TotalPaid}, rounding: {RoundingAmount}, staff: {SelectedActualStaff?._id}, member: {SelectedMember?._id}");
                    });

                    // Kiosk mode always goes through OpenKioskPaymentChoices to pick a payment
                    // channel, never straight to OpenNumPad.
                    if (this.isKioskMode)
                    {
                        // With serve-at-table on, the customer first picks how to receive the
                        // order. Cancelling that dialog, or returning an unknown method, ends the
                        // flow and keeps the cart.
                        if (this.SolveNorettings.enableKioskServeAtTable)
                        {
                            _dialogService.ShowDialogSafe("KioskOrderReceivingDialogView", null, r1 =>
                            {
                                if (r1.Result == ButtonResult.OK)
                                {
                                    if (r1.Parameters != null &&
                                        r1.Parameters.ContainsKey("KioskOrderReceivingMethod"))
                                    {
                                        string method = r1.Parameters.GetValue<string>("KioskOrderReceivingMethod");
                                        // Pick-up sets the counter note and goes on to the payment
                                        // choices.
                                        if (method == "PickUpAtCounter")
                                        {
                                            this.KioskOrderReceivingNote = "OrderPickUpAtCounter".Translate();
                                            this.OpenKioskPaymentChoices(action);
                                        }
                                        else if (method == "TableService")
                                        {
                                            // Table service asks for a seat number on NumpadView
                                            // in TableNo mode with prices hidden. A cancel there
                                            // also stops the flow.
                                            var d = new DialogParameters();
                                            d.Add("Title", "SelectSeatToReceiveOrder".Translate());
                                            d.Add("NumpadType", NumpadType.TableNo);
                                            d.Add("isKioskMode", true);
                                            d.Add("isHidePriceLayout", true);

                                            _dialogService.ShowDialogSafe("NumpadView", d, r2 =>
                                             {
                                                 if (r2.Result == ButtonResult.OK)
                                                 {
                                                     double value = r2.Parameters.GetValue<double>("ValueNumpad");
                                                     // Appends the entered number to the translated text.
                                                     // For example, seat 12 gives the translated
                                                     // "OrderReceiveAtTable" followed by " 12".
                                                     this.KioskOrderReceivingNote = "OrderReceiveAtTable".Translate() + " " + value;
                                                     this.OpenKioskPaymentChoices(action);
                                                 }
                                             });
                                        }
                                    }
                                }
                            });
                        }
                        else
                        {
                            // With serve-at-table off, every kiosk order is marked for pick-up at
                            // the counter.
                            this.KioskOrderReceivingNote = "OrderPickUpAtCounter".Translate();
                            this.OpenKioskPaymentChoices(action);
                        }
                    }
                    else
                    {
                        // Outside kiosk mode the receiving note is cleared, and keepCurrentTab
                        // decides whether the numpad keeps the last tab index.
                        this.KioskOrderReceivingNote = "";
                        this.OpenNumPad(action, null, keepCurrentTab);
                    }
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", SHOP_DIALOG_HOST);
            }
            finally
            {
                // Clears the guard once the method returns. Dialogs whose callbacks run later are
                // not covered by it.
                _isActionPerformed = false; // ✅ Reset to false after action is performed
            }
        }
        /// <summary>
        /// Whether to offer the Beam QR Code payment option on the kiosk "check payment now" screen.
        /// The option only shows when the kiosk Beam QR setting is on and a Beam mid has been found for the merchant.
        /// The result is cached for 10 minutes; offline, on a timeout or on an error it is not offered.
        /// </summary>
        private async Task<bool> IsKioskBeamQrAvailableAsync()
        {
            try
            {
                // Offline mode skips the lookup completely and caches nothing.
                if (isOfflineMode)
                {
                    return false;
                }
                var extra = SolveNorettings?.ExtraSettingsObj;
                if (extra == null || !extra.enableKioskBeamQRPayment)
                {
                    return false;
                }
                // Cached for 10 minutes so repeated taps stay responsive.
                if (_kioskBeamMidCheckedAt.HasValue && DateTime.UtcNow - _kioskBeamMidCheckedAt.Value < TimeSpan.FromMinutes(10))
                {
                    return _kioskBeamMidPresent;
                }
                // Races the gateway-setting lookup for key "BEAM" against a 4-second delay. On a
                // timeout it returns false without caching, so the next tap tries again. The late
                // result of the lookup is then not stored.
                const int lookupSeconds = 4;
                var lookupTask = _repository.LoadPaymentGateWaySettingAsync("BEAM", true);
                var winner = await Task.WhenAny(lookupTask, Task.Delay(TimeSpan.FromSeconds(lookupSeconds)));
                if (winner != lookupTask)
                {
                    _log.Information("Kiosk QR Beam not offered (merchant id lookup timed out)");
                    return false;
                }
                // Awaiting the finished task again yields its result, or rethrows its exception
                // into the catch below.
                var response = await lookupTask;
                // Cached only when the lookup has completed.
                _kioskBeamMidPresent = response?.data != null && !string.IsNullOrWhiteSpace(response.data.beam_mid);
                _kioskBeamMidCheckedAt = DateTime.UtcNow;
                return _kioskBeamMidPresent;
            }
            catch (Exception ex)
            {
                // Failures are logged at information level and are not cached, so the next call
                // looks up again.
                _log.Information("Kiosk QR Beam not offered (merchant id not available) => " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens the kiosk "check payment now" screen (KioskPaymentOptionView) so the customer can pick EDC / QR Code /
        /// QR Beam / Pay at Counter / Pay Manually / PromptPay / Online Payment themselves. Only the channels enabled in
        /// Settings are listed; when exactly one channel is enabled we skip that screen and go straight to it.
        /// A second tap while the choices are being opened is ignored.
        /// </summary>
        private async void OpenKioskPaymentChoices(string action = "")
        {
            // The flag covers only the availability check. It is cleared in the finally block
            // right after the await, before any dialog opens.
            if (_isOpeningKioskPaymentChoices)
            {
                // The choices are already being opened: ignore this tap.
                return;
            }
            _isOpeningKioskPaymentChoices = true;
            bool showQrCodeBeam;
            try
            {
                showQrCodeBeam = await IsKioskBeamQrAvailableAsync();
            }
            finally
            {
                _isOpeningKioskPaymentChoices = false;
            }

            // Counts the enabled channels among seven. The Beam channel counts from the runtime
            // check, not from a setting. For example, EDC and PromptPay on with all others off
            // gives 2, so the choice screen opens.
            int enabledCount = 0;
            if (this.SolveNorettings.enableKioskEDCPayment) enabledCount++;
            if (this.SolveNorettings.enableKioskQRCodePayment) enabledCount++;
            if (showQrCodeBeam) enabledCount++;
            if (this.SolveNorettings.enableKioskPayAtCounterPayment) enabledCount++;
            if (this.SolveNorettings.enableKioskPayManually) enabledCount++;
            if (this.SolveNorettings.enableKioskPromptPayPayment) enabledCount++;
            if (this.SolveNorettings.enableKioskOnlinePayment) enabledCount++;

            // With zero channels the alert is shown, the cart is kept and no numpad opens.
            if (enabledCount == 0)
            {
                // Nothing to pick from: tell the customer and keep the order.
                await Utility.Instance.ShowAlertDialogAsync("Error".Translate(), "NoPaymentOptionSetting".Translate(), "", SHOP_DIALOG_HOST);
                return;
            }

            if (enabledCount > 1)
            {
                var d = new DialogParameters();
                // The choice screen gets TotalPaid and RoundingAmount as separate values, while
                // OpenNumPad passes a single combined NetTotal.
                d.Add("TotalPaid", this.TotalPaid);
                d.Add("RoundingAmount", this.RoundingAmount);
                // Mirrors the kiosk settings into the dialog, with enableQRCodeBeam taken from the
                // lookup result.
                d.Add("KioskPaymentSetting", new KioskSetting
                {
                    enableEDC = this.SolveNorettings.enableKioskEDCPayment,
                    enableQRCodeKbank = this.SolveNorettings.enableKioskQRCodePayment,
                    enableQRCodeBeam = showQrCodeBeam,
                    enablePayAtCounter = this.SolveNorettings.enableKioskPayAtCounterPayment,
                    enablePayManualAtKiosk = this.SolveNorettings.enableKioskPayManually,
                    enablePromptPay = this.SolveNorettings.enableKioskPromptPayPayment,
                    enableOnlinePay = this.SolveNorettings.enableKioskOnlinePayment
                });

                this._dialogService.ShowDialogSafe("KioskPaymentOptionView", d, async r =>
                {
                    if (r.Result.Equals(ButtonResult.OK))
                    {
                        var paymentType = r.Parameters.GetValue<string>("KioskPaymentType");
                        // "PayAtCounter" creates and prints a held bill instead of taking payment.
                        // Any other returned type string is passed on unchanged as kioskPayWith.
                        if (paymentType == "PayAtCounter")
                        {
                            this._isActionPerformed = false;
                            await this.OnPauseSaleAsync("auto_create_and_print");
                        }
                        else
                        {
                            this.OpenNumPad(action, paymentType);
                        }
                    }
                });
            }
            else
            {
                // Only one channel enabled: skip the choice screen and go straight to it.
                if (this.SolveNorettings.enableKioskEDCPayment)
                {
                    this.OpenNumPad(action, "EDC");
                }
                else if (this.SolveNorettings.enableKioskQRCodePayment)
                {
                    this.OpenNumPad(action, "QRCode");
                }
                else if (showQrCodeBeam)
                {
                    this.OpenNumPad(action, "QRCodeBeam");
                }
                else if (this.SolveNorettings.enableKioskPayManually)
                {
                    this.OpenNumPad(action, "PayAtKioskManually");
                }
                else if (this.SolveNorettings.enableKioskPromptPayPayment)
                {
                    this.OpenNumPad(action, "PromptPay");
                }
                else if (this.SolveNorettings.enableKioskOnlinePayment)
                {
                    this.OpenNumPad(action, "OnlinePayment");
                }
                else
                {
                    // Pay at Counter is the only enabled channel: there is no payment screen to open, so create the pause-sale
                    // bill (with its queue number) and print it now.
                    this._isActionPerformed = false; // same reset as the dialog callback
                    await this.OnPauseSaleAsync("auto_create_and_print");
                }
            }
        }

        /// <summary>
        /// Builds the parameters for NumpadForSaleView and routes its result. kioskPayWith picks a
        /// channel in advance for kiosk payment. keepCurrentTab keeps currentNumpadIndex instead of
        /// resetting it to the default tab.
        /// </summary>
        private void OpenNumPad(string action, string kioskPayWith = null, bool keepCurrentTab = false)
        {
            var d = new DialogParameters();
            d.Add("ShopSetting", ShopSetting);
            d.Add("PackageBalance", this.PackageBalance);
            d.Add("ValueNumpad", 0);
            // Under the name NetTotal this is the same combined amount that the credit dialog
            // receives as TotalPaid.
            d.Add("NetTotal", (TotalPaid.Addition(RoundingAmount)).ToDouble());
            d.Add("SelectedMember", SelectedMember);
            d.Add("BankAccountList", this.BankAccountList);
            d.Add("OnlinePaymentList", this.OnlinePaymentList);
            d.Add("EDCPaymentList", this.EDCPaymentList);
            d.Add("CreditCardList", this.CreditCardList);
            d.Add("BankList", this.BankList);
            d.Add("FoodDeliveryList", this.FoodDeliveryList);
            d.Add("NoteReceiptCount", note_in_receipt.Count);
            d.Add("isEnableAvoidVat", isEnableAvoidVat);
            if (!keepCurrentTab)
            {
                try
                {
                    // DefaultPaymentChannelTab is read as a 1-based tab number. For example, "3"
                    // gives index 2, and a null or non-numeric value makes the parse throw and
                    // falls back to index 0.
                    currentNumpadIndex = int.Parse(SolveNorettings.DefaultPaymentChannelTab) - 1;
                }
                catch (Exception)
                {
                    currentNumpadIndex = 0;
                }
            }
            d.Add("currentNumpadIndex", currentNumpadIndex);

            d.Add("isKioskMode", this.isKioskMode);

            d.Add("StaffList", this.StaffList);
            d.Add("isEDCConnected", this.isEDCConnected);
            d.Add("isOfflineMode", this.isOfflineMode);
            d.Add("OrderProductList", this.OrderProductList.ToList());
            // The table label comes from TmpPauseSale first. Otherwise it comes from
            // PauseSaleWaitUpdate, with the sub-table appended: name "A5" and latestSubTableNo "2"
            // give "A5 / (2)". When neither has a name, no TableName key is sent.
            if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.name))
            {
                d.Add("TableName", TmpPauseSale.name);
            }
            else
            if (PauseSaleWaitUpdate != null && !string.IsNullOrWhiteSpace(PauseSaleWaitUpdate.name))
            {
                string tableName = PauseSaleWaitUpdate.name;
                if (Utility.Instance.latestSubTableNo != null && Utility.Instance.latestSubTableNo != "-1")
                {
                    tableName += " / (" + Utility.Instance.latestSubTableNo + ")";
                }
                d.Add("TableName", tableName);
            }
            // KioskPayWith is sent only for kiosk flows. A null value leaves the key out, and the
            // dialog shows its normal tab choice.
            if (kioskPayWith != null)
            {
                d.Add("KioskPayWith", kioskPayWith);
            }

            _dialogService.ShowDialogSafe("NumpadForSaleView", d, async r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var orders = r.Parameters.GetValue<List<Product>>("orders");
                    var segmentDetail = r.Parameters.GetValue<SegmentDetail>("SegmentDetail");
                    // Stores the dialog's kiosk-for-sale flag on the view model before the payment
                    // is handled.
                    isKioskModeForSale = r.Parameters.GetValue<bool>("isKioskModeForSale");
                    var value = r.Parameters.GetValue<double>("ValueNumpad");
                    // The payment is handled only when ValueNumpad is 0 or more. A negative value
                    // ends the callback without any action.
                    if (value >= 0)
                    {
                        var isNewTotalPaid = r.Parameters.GetValue<bool>("isNewTotalPaid");
                        var isMultiplePay = r.Parameters.GetValue<bool>("isMultiplePay");
                        List<SegmentDetail> segmentDetailMulti = r.Parameters.ContainsKey("SegmentDetailMulti")
                            ? r.Parameters.GetValue<List<SegmentDetail>>("SegmentDetailMulti")
                            : null;

                        // When no multi-segment list is returned or it is empty, the single
                        // SegmentDetail is wrapped in a one-item list, so HandleNumpadForSale
                        // always receives a list.
                        if (segmentDetailMulti == null || segmentDetailMulti.Count == 0)
                        {
                            segmentDetailMulti = new List<SegmentDetail> { segmentDetail };
                        }

                        await HandleNumpadForSale(orders, segmentDetailMulti, isNewTotalPaid, isMultiplePay);
                    }
                }
                else if (r.Result == ButtonResult.Ignore)
                {
                    if (r.Parameters.ContainsKey("AddMoreInfoType"))
                    {
                        var addMoreInfoType = r.Parameters.GetValue<string>("AddMoreInfoType");
                        currentNumpadIndex = r.Parameters.GetValue<int>("currentNumpadIndex");

                        if (addMoreInfoType.Equals("Member"))
                        {
                            // The reload type records that the member request came from the
                            // normal-sale numpad. The cancel branch below resets it to NONE.
                            reloadNumpadAddMemberType = ReloadNumpadAddMemberType.NUMPAD_FOR_NORMAL_SALE;
                            this.OnAddMemberToOrder(null, 0);
                        }
                        else
                        if (addMoreInfoType.Equals("Note"))
                        {
                            reloadNumpadAddNoteType = ReloadNumpadAddNoteType.NUMPAD_FOR_NORMAL_SALE;
                            this.OnOpenNoteReceipt(null);
                        }
                        else
                        if (addMoreInfoType.Equals("MultiplePay"))
                        {
                            // Hands over to the multiple-payment dialog with the same action, and
                            // passes the tab index just saved.
                            this.OpenNumpadMultiplePayForSale(action);
                        }
                    }
                }
                else
                if (r.Result == ButtonResult.Cancel || r.Result == ButtonResult.None)
                {
                    // After a cancel, the split-payment flag is recomputed, both reload types
                    // return to NONE, and the tab index goes back to 0, which a later
                    // keepCurrentTab call would reuse.
                    if (action.Equals("clear"))
                    {
                        this.OnClearOrderAll("normal");
                    }
                    UpdateIsEditingSplitPaymentPausesale();
                    reloadNumpadAddMemberType = ReloadNumpadAddMemberType.NONE;
                    reloadNumpadAddNoteType = ReloadNumpadAddNoteType.NONE;
                    currentNumpadIndex = 0;
                }
            });
        }
    }
}
