/*
 * Saves the current order as a paused (held) sale, either by updating a held sale that already
 * exists or by creating a new one through a dialog. The method first guards against re-entry and,
 * in restaurant child modes, against a pending MQTT reply. It then looks up the stored record and
 * builds a PauseSale from the view model's order and totals. Parent and normal modes write the
 * record locally, queue kitchen printing and broadcast the whole held-sale list over MQTT. Child
 * modes send only a request to the main device and keep the payload in LastDataForMQTT so a failed
 * send can be offered again on the next call.
 */
using OpenCvSharp;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Views;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Realms;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using solbeto.Extensions;
using Application = System.Windows.Application;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Microsoft.VisualBasic;
using System.Data;
using Dapper;
using System.Data.SQLite;
using System.Data.Entity;
using Newtonsoft.Json;
using Weakly;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
         #region Method
            /// <summary>
            /// Mode is passed on to CreatePauseSaleView and, when it is not null, selects the
            /// direct-print kiosk finish after the dialog returns OK. isJustPaid is only forwarded
            /// to RestaurantView. _isActionPerformed is the shared re-entry flag; it is set here
            /// and cleared in the finally block, so every return inside the try, including the
            /// early return after the lost-connection dialog, releases it.
            /// </summary>
            async Task OnPauseSaleAsync(string mode = null, bool isJustPaid = false)
            {
                /// Case modeType is Restaurant and isOBLAREXChildMode || isPrivateChildMode isn't pauseSale lost connception, remainingTimeout will be greater than 0. Don't execute
                if (SolveNorettings.isEnableRestaurant)
                {
                    // This check runs before the re-entry flag is set. In a child mode, a positive
                    // remainingMqttTimeout means an earlier request started with StartMqttTimeout
                    // is still waiting for the main device, so the call does nothing rather than
                    // build a second request.
                    if (isOBLAREXChildMode() || isPrivateChildMode())
                        if (remainingMqttTimeout > 0) return;
                }

                // A second call that arrives while the first is still awaiting returns here, so
                // one tap cannot create or update the same held sale twice.
                if (_isActionPerformed) return;
                _isActionPerformed = true;
                try
                {
                // Both popups are closed before any dialog in this method is opened, so none of
                // them opens on top of a footer menu or another popup.
                HideFooterMenuPopup();
                HidePopup();
                // A non-null LastDataForMQTT in a child mode is treated as an unanswered earlier
                // send. The method does not build a new request; it logs the stored payload and
                // lets the user resend it.
                if (SolveNorettings.isEnableRestaurant && LastDataForMQTT != null)
                {
                    if (isOBLAREXChildMode() || isPrivateChildMode())
                    {
                        WriteLogFileLites(LastDataForMQTT, "MQTT Send Data Fail OnPauseSaleAsync");
                        /// Case modeType is Restaurant and isOBLAREXChildMode || isPrivateChildMode is lost connection, pre send order
                        var topicNameLost = getLastDataTopicName();
                        // If the user confirms, the stored payload is published again and the
                        // timeout is restarted with 5. If the user cancels, nothing is sent and
                        // LastDataForMQTT stays set, so the next call shows the same dialog again.
                        // The dialog is shown on SHOP_DIALOG_HOST.
                        Utility.Instance.ShowConfirmDialog("การเชื่อมต่อกับเครื่องหลักมีปัญหา",  "กรุณาตรวจสอบการเชื่อมต่อ และทำซิงค์ข้อมูล \"" + topicNameLost + "\" ใหม่อีกครั้ง", "ซิงค์ข้อมูล", "ยกเลิก", SHOP_DIALOG_HOST, ((result) =>
                        {
                            if (result)
                            {
                                ShowLoading();
                                _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(LastDataForMQTT);
                                StartMqttTimeout(5);
                            }
                        }));
                        // The held sale is not saved in this pass. The user has to call the method
                        // again after the resend is answered.
                        return;
                    }
                }
                    // The kiosk note is added to ReceiptComment before ReceiptComment is copied
                    // into the note field of the record, so the note is stored with the held sale.
                    if (isKioskMode && !string.IsNullOrEmpty(KioskOrderReceivingNote))
                        ReceiptComment += "\n" + KioskOrderReceivingNote;

                    // The order list is cloned because OnClearOrderAll further down clears the
                    // on-screen order. The serialized product list, the amount count and the
                    // kitchen diff all read this copy, never the live collection.
                    var tmpOrderProductList = ObjectCopier.Clone(OrderProductList);

                    // These two flags let an empty cart still go down the save path when a held
                    // sale is loaded. The left case needs a selected member and a non-blank stored
                    // title. The right case needs no selected member and a non-blank stored
                    // member. If both flags are false and the cart is empty, the method only opens
                    // the held-sale list.
                    var isHasLeftTaking = TmpPauseSale != null && SelectedMember != null && !string.IsNullOrWhiteSpace(TmpPauseSale.title);
                    var isHasRightTaking = TmpPauseSale != null && SelectedMember == null && !string.IsNullOrWhiteSpace(TmpPauseSale.member);
                    if (tmpOrderProductList.Count > 0 || isHasLeftTaking || isHasRightTaking)
                    {
                        PauseSale pauseSaleDB = null;
                        if (SolveNorettings.isEnableRestaurant)
                        {
                            if (isOBLAREXChildMode() || isPrivateChildMode())
                            {
                                // A child device does not read its local store. It copies
                                // TmpPauseSale only when that record has items or a customer
                                // count. Otherwise pauseSaleDB stays null and the create path runs
                                // instead of the update path.
                                if (TmpPauseSale != null && (TmpPauseSale.amount > 0 || TmpPauseSale.customer_amount > 0)) pauseSaleDB = ObjectCopier.Clone(TmpPauseSale);
                            }
                            else
                            {
                                // Restaurant parent and normal modes find the existing held sale
                                // by table number. Other modes find it by _id.
                                pauseSaleDB = await PauseSaleHelper.Instance.GetByTableNo(TmpPauseSale.table_no);
                            }
                                
                        }
                        else
                        {
                            pauseSaleDB = await PauseSaleHelper.Instance.GetById(TmpPauseSale._id);
                        }

                        // A stored record means update; null means create. The update keeps
                        // identity fields from the stored record and takes every money field from
                        // the current view model.
                        if (pauseSaleDB != null)
                        {
                            // Only _id and qty of each coupon are kept. These anonymous objects
                            // are serialized into discount_coupon.
                            var discount_coupon = DiscountCouponList.Select(coupon => new { _id = coupon._id, qty = coupon.qty });
                            // The stored record supplies _id, table_no, name (copied into both
                            // title and name), queue_number, createAt, increment_number,
                            // name_length, buffetTableTimeLimit and sub_table_list. Everything
                            // else comes from the current screen state. timestamp and
                            // timestamp_android are refreshed on every save.
                            PauseSale pauseSaleUpdate = new PauseSale
                            {
                                _id = pauseSaleDB._id,
                                table_no = pauseSaleDB.table_no,
                                title = pauseSaleDB.name,
                                name = pauseSaleDB.name,
                                queue_number = pauseSaleDB.queue_number,
                                timestamp = Utility.Instance.GetDateTimeCurrent(),
                                createAt = pauseSaleDB.createAt,
                                member = Utility.Instance.SerializeObject(SelectedMember),
                                staff = Utility.Instance.SerializeObject(StaffData),
                                note = ReceiptComment,
                                product_list = Utility.Instance.SerializeObject(tmpOrderProductList),
                                sub_total = TotalIncludeDiscount.ToDouble(),
                                sub_total_include_vat = SubTotal.ToDouble(),
                                sub_total_exclude_vat = SubTotalExcludeVat.ToDouble(),
                                total = TotalPaid.ToDouble(),
                                discount_type = DiscountBillType,
                                discount_rate = DiscountBillValue.ToDouble(),
                                use_point_value = UsePointValue.ToDouble(),
                                discount_point = DiscountPointValue.ToDouble(),
                                point_history_list = Utility.Instance.SerializeObject(ObjectCopier.Clone(PointHistoryList)),
                                increment_number = pauseSaleDB.increment_number,
                                rounding_rule = SolveNorettings.RoundingRule,
                                rounding_amount = RoundingAmount,
                                rounding_amount_exclude_vat = RoundingAmountExcludeVat,
                                customer_amount = TmpPauseSale.customer_amount,
                                enable_avoid_vat = isEnableAvoidVat,
                                discount_coupon = Utility.Instance.SerializeObject(discount_coupon),
                                amount = tmpOrderProductList.Count,
                                bill_discount = DiscountBillType == 1 ? DiscountBillValue.ToDouble() : DiscountBillPercentValue.ToDouble(),
                                promotion_discount = DiscountPromotionValue.ToDouble(),
                                new_point = NewPointValue,
                                timestamp_android = Utility.Instance.GetDateTimeCurrentForAndroid(),
                                actual_staff_detail = Utility.Instance.SerializeObject(SelectedActualStaff),
                                name_length = pauseSaleDB.name_length,
                                selected_buffet_promotion_id = SelectedBuffetPromotionId,
                                selected_buffet_promotion_title = SelectedBuffetPromotionTitle,
                                buffetTableTimeLimit = pauseSaleDB.buffetTableTimeLimit,
                                sub_table_list = pauseSaleDB.sub_table_list,
                                total_vat = VatValue.ToDouble()
                            };

                            // The merchant fee fields are filled only when a fee is selected and
                            // its value is above 0. A fee of 0 or no fee leaves merchant_fee,
                            // merchant_fee_total and merchant_fee_total_exclude_vat at their
                            // defaults on the new object.
                            if (_selectedMerchantFeeData != null)
                            {
                                if (_selectedMerchantFeeData.value > 0)
                                {
                                    pauseSaleUpdate.merchant_fee = Utility.Instance.SerializeObject(_selectedMerchantFeeData);
                                    pauseSaleUpdate.merchant_fee_total = MerchantFeeAmount.ToDouble();
                                    pauseSaleUpdate.merchant_fee_total_exclude_vat = MerchantFeeAmountExcludeVat.ToDouble();
                                }
                            }

                            // Alerts carry over from the stored record except the WaitPayment
                            // value, so the updated held sale no longer carries that alert. Every
                            // other alert is copied in its original order.
                            pauseSaleDB.alert.Where(item => !item.Equals(ActionKitchenType.WaitPayment.Value)).ForEach(item =>
                            {
                                pauseSaleUpdate.alert.Add(item);
                            });

                            // Every transaction id already on the stored record is copied, so the
                            // update loses none of the earlier transactions.
                            pauseSaleDB.transactionIds.ForEach(item =>
                            {
                                pauseSaleUpdate.transactionIds.Add(item);
                            });

                            // discount_all chains bill_discount, promotion_discount and
                            // discount_point through Addition. bill_discount itself depends on the
                            // discount type: with DiscountBillType 1 and a bill value of 50 it is
                            // 50; with any other type it takes DiscountBillPercentValue, for
                            // example 30.
                            pauseSaleUpdate.discount_all = pauseSaleUpdate.bill_discount.Addition(pauseSaleUpdate.promotion_discount).Addition(pauseSaleUpdate.discount_point).ToDouble();

                            // The service charge is stored only when restaurant mode is enabled,
                            // ModeType is "Restaurant" and isUseServiceCharge is on. In every
                            // other case all five service-charge fields are written as zero or
                            // false, so a held sale that had a charge before is cleared on this
                            // save.
                            if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
                            {
                                if (isUseServiceCharge)
                                {
                                    pauseSaleUpdate.service_charge_percent = GetServiceChargePercent();

                                    pauseSaleUpdate.service_charge_rate = SolveNorettings.ServiceChargeRate;

                                    pauseSaleUpdate.before_service_charge = BeforeServiceCharge.ToDouble();
                                    pauseSaleUpdate.service_charge_total = ServiceChargeValue.ToDouble();
                                    pauseSaleUpdate.is_use_service_charge = true;
                                }
                                else
                                {
                                    pauseSaleUpdate.service_charge_percent = 0;
                                    pauseSaleUpdate.service_charge_rate = 0;
                                    pauseSaleUpdate.before_service_charge = 0;
                                    pauseSaleUpdate.service_charge_total = 0;
                                    pauseSaleUpdate.is_use_service_charge = false;
                                }
                            }
                            else
                            {
                                // Reset service charge fields for non-Restaurant mode
                                pauseSaleUpdate.service_charge_percent = 0;
                                pauseSaleUpdate.service_charge_rate = 0;
                                pauseSaleUpdate.before_service_charge = 0;
                                pauseSaleUpdate.service_charge_total = 0;
                                pauseSaleUpdate.is_use_service_charge = false;
                            }

                            // This replaces the actual_staff_detail set in the initializer above.
                            // With isSaveStaffInBill on, the selected actual staff is stored;
                            // otherwise the logged-in StaffData is stored.
                            pauseSaleUpdate.actual_staff_detail = SolveNorettings.isSaveStaffInBill ? Utility.Instance.SerializeObject(SelectedActualStaff) : Utility.Instance.SerializeObject(StaffData);

                            // The screen is cleared only after pauseSaleUpdate has read all
                            // totals, members and discounts from the view model. Moving this call
                            // earlier would save cleared values.
                            OnClearOrderAll("pauseSale");

                            var orderList = tmpOrderProductList.ToList();
                            // The stored product list is deserialized so it can be compared with
                            // the cloned current order.
                            var orderListPauseSaleDB = Utility.Instance.DeserializeObjectList<Product>(pauseSaleDB.product_list);

                            // differentOrderList holds what GetDifferentOrderPauseSale returns for
                            // the current and stored lists. Only these items are queued for the
                            // kitchen, shown on kitchen displays or sent to the main device as an
                            // add.
                            var differentOrderList = ShopHelper.Instance.GetDifferentOrderPauseSale(orderList, orderListPauseSaleDB);

                            if (SolveNorettings.isEnableRestaurant)
                            {
                                // The reflection comparison decides whether the whole record has
                                // to be written or sent. It is computed before any later changes
                                // to increment_number, queue_number or sub_table_list.
                                var isDiffPauseSale = Utility.Instance.HasDifferencesUsingReflection(pauseSaleDB, pauseSaleUpdate);

                                // This branch is the device that owns the data: OBLAREX parent,
                                // private parent or normal mode. It writes to its own store and
                                // then tells the children.
                                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                                {
                                    // Each round that adds items raises increment_number by one,
                                    // for example from 2 to 3. When queue numbering is on, a new
                                    // queue number is also drawn and replaces the one kept from
                                    // the stored record.
                                    if (differentOrderList.Count > 0)
                                    {
                                        //Add
                                        pauseSaleUpdate.increment_number = pauseSaleDB.increment_number + 1;
                                        if (SolveNorettings.isEnableQueuePauseSale)
                                        {
                                            var queue = await OnRunPauseSaleQueueNumber();
                                            pauseSaleUpdate.queue_number = queue;
                                        }

                                        // Only the new items are queued for kitchen printing, with
                                        // an empty third argument and the Kitchen print type.
                                        AddQueuePrinterList(pauseSaleUpdate, differentOrderList, "", PrintPauseSaleType.Kitchen);

                                        try
                                        {
                                            // Text-decoration items in the new batch are passed to
                                            // DeleteSomeOrderInPauseSaleAsync on a clone whose
                                            // product_list holds only those items, with
                                            // ignoreCheckTopText set. Any exception from this step
                                            // is caught and ignored, so the kitchen-display step
                                            // below still runs.
                                            if (differentOrderList.Any(p => p.is_text_decoration))
                                            {
                                                var textList = differentOrderList.Where(p => p.is_text_decoration).ToList();

                                                var tmpUpdatePauseSale = ObjectCopier.Clone(pauseSaleUpdate);
                                                tmpUpdatePauseSale.product_list = Utility.Instance.SerializeObject(textList);

                                                await _repository.DeleteSomeOrderInPauseSaleAsync(tmpUpdatePauseSale, ignoreCheckTopText: true);
                                            }
                                        }
                                        catch
                                        {
                                        }

                                        //Kitchen Display 
                                        if (SolveNorettings.isEnableRestaurant && KitchenDisplayList.Count > 0)
                                        {
                                            // The new items are queued with the Update action and
                                            // the queue number as text. Enabling
                                            // timerKitchenPauseSale lets the timer deliver the
                                            // queued entry to the kitchen displays.
                                            KitchenPauseSales.Add(new KitchenPauseSale { orders = differentOrderList, currentPauseSale = pauseSaleUpdate, action = ActionKitchenType.Update.Value, queue = $"{pauseSaleUpdate.queue_number}" });
                                            timerKitchenPauseSale.IsEnabled = true;
                                        }

                                    }

                                    // The record is written only when the reflection comparison
                                    // found a change. When it found none, no write happens, but
                                    // the count update, the success message and the broadcast
                                    // below still run.
                                    if (isDiffPauseSale)
                                    {
                                        // When the table is split into sub tables, each sub
                                        // table's total is recalculated before saving. Each one
                                        // runs through GetRawSummaryReceipt, then
                                        // GetSummaryReceipt, then GetNewPauseSale on that sub
                                        // table's own productList.
                                        if (!string.IsNullOrWhiteSpace(pauseSaleUpdate.sub_table_list))
                                        {
                                            // The merchant fee is read back from the serialized
                                            // field, which is still empty here when no fee above 0
                                            // was selected.
                                            var merchantFeeData = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSaleUpdate.merchant_fee);

                                            var subTableList = Utility.Instance.DeserializeObjectList<SubTableData>(pauseSaleUpdate.sub_table_list);

                                            // Every iteration receives the same cloned promotion
                                            // list and the same fromDiscountExtraList instance, so
                                            // anything one sub table's calculation adds to either
                                            // list is seen by the sub tables after it.
                                            var promotionList = ObjectCopier.Clone(PromotionList);

                                            var fromDiscountExtraList = new List<DiscountExtra>();

                                            for (var i = 0; i < subTableList.Count; i++)
                                            {
                                                var item = subTableList[i];
                                                var orderListSubtable = item.productList;

                                                // Raw Summary Receipt
                                                var rawSummaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(pauseSaleUpdate, orderListSubtable, promotionList, fromDiscountExtraList, SolveNorettings, ShopSetting, false, RelationPriceParentDict, RelationPriceDict, MerchantFeeList, merchantFeeData);

                                                //Using rawSummaryReceipt to get summaryReceipt
                                                var summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceipt);

                                                //Using summaryReceipt to show pauseSale
                                                var newPauseSale = ShopHelper.Instance.GetNewPauseSale(pauseSaleUpdate, orderListSubtable, summaryReceipt, false, pauseSaleDB);

                                                //แต่ละโต๊ะจะคิดยอด Promotion ให้ก่อน อีกรอบเพื่อแสดงบนมือถือ
                                                subTableList[i].total = newPauseSale.total;
                                            }

                                            // Save lại subTableList ở cha
                                            pauseSaleUpdate.sub_table_list = subTableList.Count > 0
                                                ? Utility.Instance.SerializeObject(subTableList)
                                                : null;
                                        }

                                        await PauseSaleHelper.Instance.UpdateById(pauseSaleUpdate);
                                    }

                                    // Called with -1 after every update in this branch, whether or
                                    // not the record was written.
                                    UpdatePauseSaleCount(-1);

                                    notifier.ShowSuccess("พักการขายสำเร็จ");

                                    //Say to child obtain new data about order list again
                                    if (!isEnableNormalMode())
                                    {
                                        var ticketId = Utility.Instance.GetTicketID();
                                        var pauseSalesList = await PauseSaleHelper.Instance.GetAll();
                                        var data = pauseSalesList;

                                        InfoResponseMQTTList<PauseSale> response = new InfoResponseMQTTList<PauseSale>
                                        {
                                            _id = "",
                                            success = 1,
                                            platform = "windows",
                                            version = Utility.Instance.Version,
                                            device_name = SolveNorettings.DeviceName,
                                            dbname = SolveNorettings.DBName,
                                            data = data,
                                            message = "",
                                            ticket_id = ticketId
                                        };
                                        _ea.GetEvent<MQTTOrderAllSentEvent>().Publish(response);
                                    }


                                    // The held-sale list is reopened after the update.
                                    ShowPauseSaleDialog();

                                    // This is a plain substring test on the serialized product
                                    // JSON. When any product has status_serial_number true, the
                                    // held-sale list is reloaded, or in a child mode a
                                    // summary/request is published instead.
                                    if (!string.IsNullOrWhiteSpace(pauseSaleUpdate.product_list))
                                        if (pauseSaleUpdate.product_list.Contains("\"status_serial_number\":true"))
                                        {
                                            if (SolveNorettings.isEnableRestaurant)
                                                if (isOBLAREXChildMode() || isPrivateChildMode())
                                                {
                                                    MQTTClientRequest mqttRequestModel = new MQTTClientRequest
                                                    {
                                                        topic = "summary/request",
                                                        dbname = SolveNorettings.DBName,
                                                        version = Utility.Instance.Version,
                                                        platform = "windows"
                                                    };

                                                    _ea.GetEvent<MQTTClientRequestSentEvent>().Publish(mqttRequestModel);
                                                }
                                                else
                                                    PauseSales = await PauseSaleHelper.Instance.GetAll();
                                            else
                                                PauseSales = await PauseSaleHelper.Instance.GetAll();
                                        }
                                }
                                else if (isOBLAREXChildMode() || isPrivateChildMode())
                                {
                                    // Child mode
                                    var ticketId = Utility.Instance.GetTicketID();
                                    if (differentOrderList.Count > 0)
                                    {
                                        //Add
                                        ShowLoading();

                                        // The items are cloned before they are changed, so
                                        // differentOrderList, which is kept in
                                        // LastDataForOrderList, keeps its original stock values.
                                        // Text-decoration items get a stock that is never
                                        // positive: 3 becomes -3 and -2 stays -2.
                                        var addOrderList = ObjectCopier.Clone(differentOrderList).Select(item =>
                                        {
                                            if (item.is_text_decoration)
                                            {
                                                item.stock = -Math.Abs(item.stock);
                                            }
                                            return item;
                                        }).ToList();

                                        // A copy of the update carrying only the new items is
                                        // converted to the lite MQTT form. The full
                                        // pauseSaleUpdate is kept separately for printing.
                                        var tmpUpdatePauseSale = ObjectCopier.Clone(pauseSaleUpdate);
                                        tmpUpdatePauseSale.product_list = Utility.Instance.SerializeObject(addOrderList);

                                        var pauseSaleLite = Utility.Instance.ConvertPauseSaleToPauseSaleLite(tmpUpdatePauseSale, StaffData);

                                        InfoResponseMQTTList<PauseSaleMQTT> addOrderInfo = new InfoResponseMQTTList<PauseSaleMQTT>
                                        {
                                            topic = $"{tmpUpdatePauseSale.table_no}/update/order/request",
                                            success = 1,
                                            platform = "windows",
                                            version = Utility.Instance.Version,
                                            device_name = SolveNorettings.DeviceName,
                                            ticket_id = ticketId,
                                            transaction_id = Utility.Instance.GetTransactionID(),
                                            data = new List<PauseSaleMQTT>() { pauseSaleLite },
                                            from = new List<int>(),
                                            to = new List<int>(),
                                            dbname = SolveNorettings.DBName
                                        };

                                        // The topic, payload, print record and new-item list are
                                        // stored on the view model. The lost-connection branch at
                                        // the top of this method resends LastDataForMQTT, and
                                        // StartMqttTimeout(5) starts the remainingMqttTimeout wait
                                        // that blocks new calls.
                                        _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(addOrderInfo);
                                        LastTopic = addOrderInfo.topic;
                                        LastDataForMQTT = addOrderInfo;
                                        LastDataForPrint = pauseSaleUpdate;
                                        LastDataForOrderList = differentOrderList;
                                        StartMqttTimeout(5);

                                        WriteLogFileLites(addOrderInfo, addOrderInfo.topic);
                                    }
                                    else if (isDiffPauseSale)
                                    {
                                        //Update
                                        ShowLoading();
                                        var pauseSaleLite = Utility.Instance.ConvertPauseSaleToPauseSaleLite(pauseSaleUpdate, StaffData);

                                        InfoResponseMQTTList<PauseSaleMQTT> updateAllInfo = new InfoResponseMQTTList<PauseSaleMQTT>
                                        {
                                            topic = $"{pauseSaleUpdate.table_no}/update/order/all/request",
                                            success = 1,
                                            platform = "windows",
                                            version = Utility.Instance.Version,
                                            device_name = SolveNorettings.DeviceName,
                                            ticket_id = ticketId,
                                            transaction_id = Utility.Instance.GetTransactionID(),
                                            data = new List<PauseSaleMQTT>() { pauseSaleLite },
                                            from = new List<int>(),
                                            to = new List<int>(),
                                            dbname = SolveNorettings.DBName
                                        };

                                        _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(updateAllInfo);
                                        LastTopic = updateAllInfo.topic;
                                        LastDataForMQTT = updateAllInfo;
                                        LastDataForPrint = pauseSaleUpdate;
                                        LastDataForOrderList = differentOrderList;
                                        StartMqttTimeout(5);

                                        WriteLogFileLites(updateAllInfo, updateAllInfo.topic);
                                    }
                                    else
                                    {
                                        ShowPauseSaleDialog();
                                        if (!string.IsNullOrWhiteSpace(pauseSaleUpdate.product_list))
                                            if (pauseSaleUpdate.product_list.Contains("\"status_serial_number\":true"))
                                            {
                                                PauseSales = await PauseSaleHelper.Instance.GetAll();
                                            }
                                    }
                                }
                            }
                            else
                            {
                                // Outside restaurant mode there is no kitchen step. A queue number
                                // is drawn only when new items were added, and the record is
                                // always written, with no reflection comparison.
                                if (SolveNorettings.isEnableQueuePauseSale)
                                {
                                    if (differentOrderList.Count > 0)
                                    {
                                        var queue = await OnRunPauseSaleQueueNumber();
                                        pauseSaleUpdate.queue_number = queue;
                                    }
                                }


                                await PauseSaleHelper.Instance.UpdateById(pauseSaleUpdate);

                                UpdatePauseSaleCount(-1);

                                notifier.ShowSuccess("พักการขายสำเร็จ");

                                ShowPauseSaleDialog();
                                if (!string.IsNullOrWhiteSpace(pauseSaleUpdate.product_list))
                                    if (pauseSaleUpdate.product_list.Contains("\"status_serial_number\":true"))
                                    {
                                        PauseSales = await PauseSaleHelper.Instance.GetAll();
                                    }
                            }

                            // Runs after every update path, including the child paths that only
                            // sent a request.
                            SendTrackAnlytics("UpdatePauseSale", "PaymentView");
                        }
                        else
                        {
                            // Create path: no stored record was found. The new record gets fresh
                            // createAt and timestamp values, a buffetTableTimeLimit of 0 and no
                            // _id here; table, name and the final save are left to the dialog that
                            // follows.
                            var discount_coupon = DiscountCouponList.Select(coupon => new { _id = coupon._id, qty = coupon.qty });
                            PauseSale pauseSaleCreate = new PauseSale
                            {
                                createAt = Utility.Instance.GetDateTimeCurrent(),
                                timestamp = Utility.Instance.GetDateTimeCurrent(),
                                member = Utility.Instance.SerializeObject(SelectedMember),
                                staff = Utility.Instance.SerializeObject(StaffData),
                                actual_staff_detail = Utility.Instance.SerializeObject(SelectedActualStaff),
                                note = ReceiptComment,
                                product_list = Utility.Instance.SerializeObject(tmpOrderProductList),
                                sub_total = TotalIncludeDiscount.ToDouble(),
                                sub_total_include_vat = SubTotal.ToDouble(),
                                sub_total_exclude_vat = SubTotalExcludeVat.ToDouble(),
                                total = TotalPaid.ToDouble(),
                                discount_type = DiscountBillType,
                                discount_rate = DiscountBillValue.ToDouble(),
                                bill_discount = DiscountBillType == 1 ? DiscountBillValue.ToDouble() : DiscountBillPercentValue.ToDouble(),
                                discount_point = DiscountPointValue.ToDouble(),
                                discount_coupon = Utility.Instance.SerializeObject(discount_coupon),
                                promotion_discount = DiscountPromotionValue.ToDouble(),
                                use_point_value = UsePointValue.ToDouble(),
                                point_history_list = Utility.Instance.SerializeObject(ObjectCopier.Clone(PointHistoryList)),
                                amount = tmpOrderProductList.Count,
                                new_point = NewPointValue,
                                timestamp_android = Utility.Instance.GetDateTimeCurrentForAndroid(),
                                rounding_rule = SolveNorettings.RoundingRule,
                                rounding_amount = RoundingAmount,
                                rounding_amount_exclude_vat = RoundingAmountExcludeVat,
                                enable_avoid_vat = isEnableAvoidVat,
                                selected_buffet_promotion_id = SelectedBuffetPromotionId,
                                selected_buffet_promotion_title = SelectedBuffetPromotionTitle,
                                buffetTableTimeLimit = 0,
                                total_vat = VatValue.ToDouble()
                            };

                            // Same merchant fee rule as the update path: the fields are filled
                            // only when the selected fee's value is above 0.
                            if (_selectedMerchantFeeData != null)
                            {
                                if (_selectedMerchantFeeData.value > 0)
                                {
                                    pauseSaleCreate.merchant_fee = Utility.Instance.SerializeObject(_selectedMerchantFeeData);
                                    pauseSaleCreate.merchant_fee_total = MerchantFeeAmount.ToDouble();
                                    pauseSaleCreate.merchant_fee_total_exclude_vat = MerchantFeeAmountExcludeVat.ToDouble();
                                }
                            }

                            pauseSaleCreate.discount_all = pauseSaleCreate.bill_discount.Addition(pauseSaleCreate.promotion_discount).Addition(pauseSaleCreate.discount_point).ToDouble();
                            // Same rule as the update path: the service charge is kept only in
                            // enabled Restaurant mode with the charge switched on, and every other
                            // case stores zeros.
                            if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
                            {
                                if (isUseServiceCharge)
                                {
                                    pauseSaleCreate.service_charge_percent = GetServiceChargePercent();

                                    pauseSaleCreate.service_charge_rate = SolveNorettings.ServiceChargeRate;
                                    pauseSaleCreate.before_service_charge = BeforeServiceCharge.ToDouble();

                                    pauseSaleCreate.service_charge_total = ServiceChargeValue.ToDouble();
                                    pauseSaleCreate.is_use_service_charge = true;
                                }
                                else
                                {
                                    pauseSaleCreate.service_charge_percent = 0;
                                    pauseSaleCreate.service_charge_rate = 0;
                                    pauseSaleCreate.before_service_charge = 0;
                                    pauseSaleCreate.service_charge_total = 0;
                                    pauseSaleCreate.is_use_service_charge = false;
                                }
                            }
                            else
                            {
                                // Reset service charge fields for non-Restaurant mode
                                pauseSaleCreate.service_charge_percent = 0;
                                pauseSaleCreate.service_charge_rate = 0;
                                pauseSaleCreate.before_service_charge = 0;
                                pauseSaleCreate.service_charge_total = 0;
                                pauseSaleCreate.is_use_service_charge = false;
                            }

                            // With queue numbering on, a number is drawn before the dialog opens,
                            // even if the dialog is later cancelled.
                            if (SolveNorettings.isEnableQueuePauseSale)
                            {
                                var queue = await OnRunPauseSaleQueueNumber();
                                pauseSaleCreate.queue_number = queue;
                            }

                            //Set default increment is 1 in the first time
                            if (SolveNorettings.isEnableRestaurant)
                                pauseSaleCreate.increment_number = 1;

                            // Restaurant mode outside the kiosk opens the table-choosing
                            // RestaurantView with staff, member, product, topping and summary
                            // data. Every other case uses CreatePauseSaleView.
                            if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant") && !isKioskMode)
                            {
                                var rawSummaryReceipt = BuildRawSummaryReceipt();

                                DialogParameters parameters = new DialogParameters
                            {
                                { "Title", $"{"TitleChooseTable".Translate()}" },
                                { "PauseSale", pauseSaleCreate },
                                { "Staff", StaffData },
                                { "SelectedActualStaff", SelectedActualStaff },
                                { "StaffList", StaffList },
                                { "MemberList", MemberList },
                                { "BaseProductList", BaseProductList },
                                { "ToppingList", ToppingList },
                                { "ShopSetting", ShopSetting },
                                { "RawSummaryReceipt", rawSummaryReceipt },
                            };

                                parameters.Add("ActionType", ActionPauseSaleType.Add);

                                parameters.Add("isJustPaid", isJustPaid);

                                // isAlreadyOpenDialog is set before the dialog is shown and
                                // cleared at the start of its callback, so it stays true while the
                                // dialog is open.
                                isAlreadyOpenDialog = true;

                                _dialogService.ShowDialogSafe(nameof(RestaurantView), parameters, r =>
                                {
                                    isAlreadyOpenDialog = false;

                                    // A result code of 12 reopens the held-sale list and skips
                                    // HandleSetPauseSaleToOrder. Any other result, including a
                                    // cancel, is passed to HandleSetPauseSaleToOrder.
                                    if (r.Result == (ButtonResult)12)
                                    {
                                        ShowPauseSaleDialog();
                                        return;
                                    }

                                    HandleSetPauseSaleToOrder(r);
                                });
                            }
                            else
                            {
                                DialogParameters parameters = new DialogParameters
                                {
                                    { "PauseSale", pauseSaleCreate },
                                };

                                // Mode is added only when it is given, and the same value decides
                                // how the OK callback finishes.
                                if (mode != null)
                                {
                                    parameters.Add("Mode", mode);
                                }

                                isAlreadyOpenDialog = true;

                                _dialogService.ShowDialogSafe(nameof(CreatePauseSaleView), parameters, async r =>
                                {
                                    isAlreadyOpenDialog = false;

                                    // Only OK saves. The PauseSale returned by the dialog, not
                                    // pauseSaleCreate, is used for the broadcast, the success
                                    // handling, printing and the log.
                                    if (r.Result == ButtonResult.OK)
                                    {
                                        var pauseSale = r.Parameters.GetValue<PauseSale>("PauseSale");

                                        //Case Restaurant in parent mode, update 
                                        if (SolveNorettings.isEnableRestaurant)
                                        {
                                            // In enabled restaurant mode, the parent, private
                                            // parent and normal modes publish the full held-sale
                                            // list. Unlike the update path, normal mode also
                                            // publishes here.
                                            if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                                            {
                                                var ticketId = Utility.Instance.GetTicketID();
                                                var pauseSalesList = await PauseSaleHelper.Instance.GetAll();
                                                var data = pauseSalesList;

                                                InfoResponseMQTTList<PauseSale> response = new InfoResponseMQTTList<PauseSale>
                                                {
                                                    _id = "",
                                                    success = 1,
                                                    platform = "windows",
                                                    version = Utility.Instance.Version,
                                                    device_name = SolveNorettings.DeviceName,
                                                    data = data,
                                                    dbname = SolveNorettings.DBName,
                                                    message = "",
                                                    ticket_id = ticketId
                                                };
                                                _ea.GetEvent<MQTTOrderAllSentEvent>().Publish(response);
                                            }
                                        }

                                        HandlePauseSaleSuccess(new PrintPauseSale { pauseSale = pauseSale }, true);

                                        // With no mode, the held-sale list is reopened. With a
                                        // mode, a clone of the sale is printed directly, the kiosk
                                        // order is cleared and the kiosk ready status is set to
                                        // false.
                                        if (mode == null)
                                        {
                                            ShowPauseSaleDialog();
                                        }
                                        else
                                        {
                                            DirectPrintPauseSale(ObjectCopier.Clone(pauseSale));
                                            OnClearOrderAllInKioskMode();
                                            UpdateSaleReadyForKioskStatus(false);
                                        }

                                        WriteLogInfomationFile($"Add PauseSale => {Utility.Instance.SerializeObject(pauseSale)}");
                                        SendTrackAnlytics("CreatePauseSale", "PaymentView");
                                    }
                                });
                            }




                            // This check is on pauseSaleCreate and runs after the dialog call, not
                            // inside its callback. In child modes it publishes summary/request and
                            // logs the request as JSON; otherwise it reloads PauseSales.
                            if (!string.IsNullOrWhiteSpace(pauseSaleCreate.product_list))
                                if (pauseSaleCreate.product_list.Contains("\"status_serial_number\":true"))
                                {
                                    if (SolveNorettings.isEnableRestaurant)
                                        if (isOBLAREXChildMode() || isPrivateChildMode())
                                        {
                                            MQTTClientRequest mqttRequestModel = new MQTTClientRequest
                                            {
                                                topic = "summary/request",
                                                dbname = SolveNorettings.DBName,
                                                version = Utility.Instance.Version,
                                                platform = "windows"
                                            };

                                            _ea.GetEvent<MQTTClientRequestSentEvent>().Publish(mqttRequestModel);

                                            _log.Information(JsonConvert.SerializeObject(mqttRequestModel) + "\n");
                                        }
                                        else
                                            PauseSales = await PauseSaleHelper.Instance.GetAll();
                                    else
                                        PauseSales = await PauseSaleHelper.Instance.GetAll();
                                }
                        }
                    }
                    else
                    {
                        // Empty cart and no loaded held sale with a member change: nothing is
                        // saved, and the list of held sales is shown instead.
                        ShowPauseSaleDialog();
                        SendTrackAnlytics("ShowPauseSale", "PaymentView");
                    }
                }
                catch (Exception e)
                {
                    // Any exception in the try block is logged and its message is shown in an
                    // alert on SHOP_DIALOG_HOST. The finally block still clears the re-entry flag,
                    // so a failed call does not block the next one.
                    _logError.Error(e, e.Message);
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", SHOP_DIALOG_HOST);
                }
                finally
                {
                    _isActionPerformed = false;
                }
            }
        #endregion
    }
}
