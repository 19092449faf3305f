/*
 * Builds the TransactionData record for a finished sale from the view model's cart, discount, tax,
 * member and payment state, and keeps the day-based counters used for receipt queues, order queues
 * and paused sales. GetNewTransactionAsync copies current totals and settings, picks the comment
 * and start time from restaurant pause-sale state, clones orders and promotions, and updates
 * member points and the cached member list as it goes. The three counter methods share
 * _queueNumberLock, reload SolveNorettings from Utility.Instance, restart at zero when the stored
 * timestamp is on a different day than today, and persist both fields through SQLiteHelper.
 * Child-mode devices return or keep counters without changing them. AddQueueToDisplaySystem adds a
 * formatted queue number to the display state kept in ExtraSettingsObj unless it is already shown.
 */
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using Weakly;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Assembles a transaction from the given orders and payment segments plus many view-model
        /// fields. segmentDetails must hold at least one item, because its first entry is read
        /// directly for segment type, credit member type and foreign exchange. Besides building the
        /// result, it may load staff, mutate ReceiptComment in kiosk mode, and change
        /// SelectedMember and MemberList.
        /// </summary>
        private async Task<TransactionData> GetNewTransactionAsync(List<Product> orders, List<SegmentDetail> segmentDetails, bool isMultiplePay = false)
        {
            // Cash and credit-customer handling only apply to a single-segment payment; any split
            // payment is treated as neither.
            var isNormalPaymentTypeCash = segmentDetails.Count == 1 && segmentDetails[0].pay_type == (int)PayType.Cash;
            var isSellOnCredit = segmentDetails.Count == 1 && segmentDetails[0].pay_type == (int)PayType.CreditCustomer;
            // Sums segment prices in decimal before converting, e.g. segments of 100 and 50.25
            // give 150.25 without double rounding drift.
            double moneyPaid = segmentDetails.Aggregate(decimal.Zero, (pre, curr) => pre.Addition(curr.price)).ToDouble();
            TransactionData transaction = new TransactionData();

            transaction.discount = DiscountAll.ToDouble();
            transaction.discount_by_bill = TotalDiscountBill.ToDouble();
            transaction.discount_by_points = DiscountPointValue.ToDouble();
            transaction.discount_by_promotion = DiscountPromotionValue.ToDouble();

            // VAT rate is recorded only when the shop uses registered VAT; otherwise the percent
            // is 0.
            transaction.tax_percent = isUseRegisterVat ? GetVatRate() : 0;
            transaction.segment_type = segmentDetails[0].pay_type;
            // The first segment is kept as the primary type, while the loop below also stores
            // every segment, including the first, in the list.
            transaction.segment_detail_type = segmentDetails[0];

            segmentDetails.ForEach(segmentDetail =>
            {
                transaction.segment_detail_type_list.Add(segmentDetail);
            });
            // A tax invoice is flagged only for a single credit-customer payment.
            transaction.tax_invoice = isSellOnCredit;

            // Restaurant details apply only when the restaurant feature is enabled and the mode is
            // exactly "Restaurant".
            if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
            {
                // Prefers the in-progress TmpPauseSale when it holds products; otherwise falls
                // back to PauseSaleWaitUpdate's name, which is null when that object is null.
                transaction.table_name = !string.IsNullOrWhiteSpace(TmpPauseSale.product_list) ? TmpPauseSale.name : PauseSaleWaitUpdate?.name;

                if (isUseServiceCharge)
                {
                    // Service charge figures are copied only when the service charge is in use, so
                    // they stay at their defaults otherwise.
                    transaction.before_service_charge = BeforeServiceCharge.ToDouble();
                    transaction.service_charge_percent = GetServiceChargePercent();
                    transaction.service_charge_total = ServiceChargeValue.ToDouble();
                }


                // Three-way choice for comment and start time: TmpPauseSale with products first,
                // then PauseSaleWaitUpdate with products, then the plain receipt comment and
                // StartTimestamp.
                if (!string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
                {

                    // Uses the first enabled printer that prints receipts or is the default; with
                    // no such printer, the table note is included because the setting defaults to
                    // true.
                    var enablePrinter = PrinterList.Where(printer => printer.isEnablePrinter && (printer.isEnableReceipt || printer.isDefault))?.FirstOrDefault();
                    var isEnableReceiptNoteRestaurant = enablePrinter?.isEnableReceiptNoteRestaurant ?? true;
                    // createAt must be a parseable date string; the receive time is formatted as
                    // HH:mm:ss with en-US culture so digits and separators do not depend on the
                    // machine culture.
                    var receive_time = DateTime.Parse(TmpPauseSale.createAt).ToString("HH:mm:ss", new CultureInfo("en-US"));
                    var service_time = Utility.Instance.GetDurationBetweenDateTime(DateTime.Parse(TmpPauseSale.createAt), DateTime.Now);

                    // The time block is added only when the note matches one of the two literal
                    // dine-in notes or the template's first quick note; a null note never shows
                    // it.
                    bool isShowTime = TmpPauseSale.note != null && (TmpPauseSale.note.Equals("At Store") || TmpPauseSale.note.Equals("ทานที่ร้าน") || TmpPauseSale.note.Equals(TemplatePauseSale.quick_note_one.value));

                    // When shown, the block adds create time, elapsed service time and customer
                    // count on separate lines.
                    var tmpQueueText = isShowTime ? $" \n{TemplatePauseSale.create_time.value}: {receive_time} \n{TemplatePauseSale.service_time.value}: {service_time}\n{TmpPauseSale.customer_amount} ท่าน" : "";

                    // A sub-table number of "-1" means none, so name "A1" with sub-table "2" gives
                    // "A1/2", and with "-1" gives "A1".
                    var tableText = $"{TmpPauseSale.name}{(Utility.Instance.latestSubTableNo != "-1" ? $"/{Utility.Instance.latestSubTableNo}" : "")}";
                    // Example: comment "VIP", table label "Table", tableText "A1/2", increment 3
                    // and no time block give "VIP | Table A1/2 #3".
                    transaction.comment = isEnableReceiptNoteRestaurant ? $"{ReceiptComment} | {TemplatePauseSale.table.value} {tableText} #{TmpPauseSale.increment_number}{tmpQueueText}" : ReceiptComment;
                    transaction.start_timestamp = TmpPauseSale.createAt;
                }
                else if (PauseSaleWaitUpdate != null && !string.IsNullOrWhiteSpace(PauseSaleWaitUpdate.product_list))
                {
                    // Same steps as the TmpPauseSale branch, applied to the pause sale waiting for
                    // update.
                    var enablePrinter = PrinterList.Where(printer => printer.isEnablePrinter && (printer.isEnableReceipt || printer.isDefault))?.FirstOrDefault();
                    var isEnableReceiptNoteRestaurant = enablePrinter?.isEnableReceiptNoteRestaurant ?? true;
                    var receive_time = DateTime.Parse(PauseSaleWaitUpdate.createAt).ToString("HH:mm:ss", new CultureInfo("en-US"));
                    var service_time = Utility.Instance.GetDurationBetweenDateTime(DateTime.Parse(PauseSaleWaitUpdate.createAt), DateTime.Now);

                    bool isShowTime = PauseSaleWaitUpdate.note != null && (PauseSaleWaitUpdate.note.Equals("At Store") || PauseSaleWaitUpdate.note.Equals("ทานที่ร้าน") || PauseSaleWaitUpdate.note.Equals(TemplatePauseSale.quick_note_one.value));

                    var tmpQueueText = isShowTime ? $" \n{TemplatePauseSale.create_time.value}: {receive_time} \n{TemplatePauseSale.service_time.value}: {service_time}\n{PauseSaleWaitUpdate.customer_amount} ท่าน" : "";

                    var tableText = $"{PauseSaleWaitUpdate.name}{(Utility.Instance.latestSubTableNo != "-1" ? $"/{Utility.Instance.latestSubTableNo}" : "")}";
                    transaction.comment = isEnableReceiptNoteRestaurant ? $"{ReceiptComment} | {TemplatePauseSale.table.value} {tableText} #{PauseSaleWaitUpdate.increment_number}{tmpQueueText}" : ReceiptComment;
                    transaction.start_timestamp = PauseSaleWaitUpdate.createAt;
                }
                else
                {
                    // No pause sale has products, so the plain comment and the view model's own
                    // start time are used.
                    transaction.comment = ReceiptComment;
                    transaction.start_timestamp = StartTimestamp;
                }
            }
            else
            {

                // In kiosk mode the order-receiving note is appended to the ReceiptComment field
                // itself, so the field keeps the appended note after this call.
                if (isKioskMode && KioskOrderReceivingNote.Length > 0)
                {
                    ReceiptComment = $"{ReceiptComment}\n{KioskOrderReceivingNote}";
                }

                transaction.comment = ReceiptComment;
                transaction.start_timestamp = StartTimestamp;
            }


            transaction.grand_total = TotalPaid.ToDouble();
            transaction.sub_total = SubTotal.ToDouble();
            transaction.sub_total_exclude_vat = SubTotalExcludeVat.ToDouble();
            transaction.sumvat = true;
            // A credit sale records nothing paid now; other sales record the summed segment
            // prices.
            transaction.paid = isSellOnCredit ? 0 : moneyPaid;

            orders.ForEach(order =>
            {
                // One product with attributes is enough to mark the whole transaction as
                // containing SKU products.
                if (order.attribute_status)
                {
                    transaction.is_have_sku_product = true;
                }

                // A JSON round trip turns each cart Product into a new Order carrying the matching
                // properties, so the transaction does not share objects with the cart.
                var serialize = JsonConvert.SerializeObject(order);
                Order newOrder = JsonConvert.DeserializeObject<Order>(serialize);

                if (newOrder.status_topping && newOrder.topping_in_order.Count > 0)
                {
                    // Toppings are re-typed the same way to ProductToppingForTransaction; the list
                    // is cleared and refilled so only the converted items remain.
                    var items = newOrder.topping_in_order.Select((item) => JsonConvert.DeserializeObject<ProductToppingForTransaction>(JsonConvert.SerializeObject(item))).ToList();
                    newOrder.topping_in_order.Clear();
                    items.ForEach((item) =>
                    {
                        newOrder.topping_in_order.Add(item);
                    });
                }

                transaction.order_list.Add(newOrder);
            });

            // Applied promotions are matched to the master PromotionList by _id and cloned with
            // the applied discount_max and qty; ids not found in the list are dropped.
            DiscountPromotionList.ForEach(promotion =>
            {
                var index = PromotionList.FindIndex(item => item._id.Equals(promotion._id));
                if (index > -1)
                {
                    var clone = ObjectCopier.Clone(PromotionList[index]);
                    clone.discount_max = promotion.discount_max;
                    clone.qty = promotion.qty;
                    transaction.promotions.Add(clone);
                }
            });

            // A selected buffet promotion is added as a clone of its PromotionList entry.
            if(SelectedBuffetPromotionId != null && !String.IsNullOrWhiteSpace(SelectedBuffetPromotionId)) {
                var buffet = PromotionList.FirstOrDefault(item => item._id.Equals(SelectedBuffetPromotionId));                 
                transaction.promotions.Add(ObjectCopier.Clone(buffet));
            }

            // Coupon discounts follow the same match, clone and override steps as promotions.
            DiscountCouponList.ForEach(discount =>
            {
                var index = PromotionList.FindIndex(item => item._id.Equals(discount._id));
                if (index > -1)
                {
                    var clone = ObjectCopier.Clone(PromotionList[index]);
                    clone.discount_max = discount.discount_max;
                    clone.qty = discount.qty;
                    transaction.promotions.Add(clone);
                }
            });




            // Staff is loaded lazily on the first sale after login; the owner flag is set by
            // comparing the employment type id with a fixed id.
            if (StaffData == null)
            {
                StaffData = (await _repository.LoadStaffAsync(true)).data;
                isOwner = StaffData.employment_type._id.Equals("5bd6c8ede1a437580790850f");

                AdjustShowPauseSaleButton();

                // The logged-in staff also becomes the default receipt issuer.
                SelectedActualStaff = StaffData; //ใส่ไว้กรณี login เสร็จใหม่ ๆ จะได้ พนักงานที่ Login
            }
            transaction.staff_detail = StaffData;

            //ใส่ไว้กรณีผู้ออกใบเสร็จกับผู้ขาย มีได้คนละคน 
            //ถ้าผู้ออกใบเสร็จตั้งได้ จะตั้งในหน้าชำระเงินสด + บัตร
            transaction.actual_staff_detail = SelectedActualStaff;
            transaction.cash_register = SelectedCashRegister;
            transaction.status = TransactionStatus.success.Value;
            // Ceiling status is true whenever any order price rounding rule other than 0 is set.
            transaction.ceiling_status = SolveNorettings.OrderPriceRoundingRule != 0;
            transaction.order_price_rounding_rule = SolveNorettings.OrderPriceRoundingRule;
            transaction.order_price_rounding_rule_value = SolveNorettings.OrderPriceRoundingRuleValue;

            transaction.rounding_rule = SolveNorettings.RoundingRule;
            transaction.rounding_rule_value = SolveNorettings.RoundingRuleValue;
            // Both rounding helpers return a pair where Item1 is the rule and Item2 its value.
            var orderDiscountRounding = Utility.Instance.GetOrderDiscountRoundingSetting();
            transaction.order_discount_rounding_rule = orderDiscountRounding.Item1;
            transaction.order_discount_rounding_rule_value = orderDiscountRounding.Item2;

            var billDiscountRounding = Utility.Instance.GetBillDiscountRoundingSetting();
            transaction.discount_rounding_rule = billDiscountRounding.Item1;
            transaction.discount_rounding_rule_value = billDiscountRounding.Item2;

            // Member points are handled only for a member with a non-blank id.
            if (SelectedMember != null && !string.IsNullOrWhiteSpace(SelectedMember._id))
            {
                if (SelectedMember.point_history != null)
                {
                    // Existing point history is cleared so the buyer saved with this sale carries
                    // only this sale's point entries.
                    SelectedMember.point_history.Clear();
                }
                if (Utility.Instance.isMemberType(SelectedMember) && ShopSetting.member_point_status)
                {
                    // New balance is current points minus points used plus points earned, e.g. 100
                    // - 20 + 5 gives 85.
                    decimal memberPointValue = SelectedMember.point_value.Subtract(UsePointValue).Addition(NewPointValue);
                    // An Import entry is recorded only when points are earned, with the balance
                    // after this sale.
                    if (NewPointValue > 0)
                    {
                        MemberPointHistory memberPointHistory = new MemberPointHistory()
                        {
                            timestamp = Utility.Instance.GetDateTimeCurrent(),
                            type = (int)PointType.Import,
                            get_point = true,
                            value = NewPointValue,
                            balance = memberPointValue.ToDouble()
                        };
                        PointHistoryList.Add(memberPointHistory);
                    }
                    PointHistoryList.ForEach(point =>
                    {
                        // point_history may be null, in which case the entries are not attached to
                        // the member.
                        SelectedMember.point_history?.Add(point);
                    });
                    SelectedMember.point_value = memberPointValue.ToDouble();

                    var index = MemberList.ToList().FindIndex(member => member._id.Equals(SelectedMember._id));
                    // The cached member list is updated only for non-credit sales; the entry is
                    // replaced with a clone carrying the new balance and saved through
                    // _realmManager.
                    if (index > -1 && MemberList.Count > 0 && !isSellOnCredit)
                    {
                        var clone = ObjectCopier.Clone(MemberList[index]);
                        clone.point_value = memberPointValue.ToDouble();
                        MemberList[index] = clone;
                        // Assigning a new list instance raises the property change notification
                        // that replacing one element would not.
                        MemberList = new List<Member>(MemberList); //กระตุ้น NotifyPropertyChanged
                        _realmManager.AddMember(clone);
                    }

                    // point_status is true when any point entry exists, including entries for
                    // points used.
                    transaction.point_status = PointHistoryList.Count > 0;
                }
                transaction.buyer = SelectedMember;
                transaction.buyer_detail = SelectedMember;
            }


            transaction.timestamp = Utility.Instance.GetDateTimeCurrent();
            transaction.version = Utility.Instance.Version;
            transaction.platform = Utility.Instance.getOSVersion();
            // Weight is the sum of weight times stock over the orders, computed by
            // OnGetTotalWeightOfProduct.
            double totalWeight = OnGetTotalWeightOfProduct(orders);
            transaction.total_weight = totalWeight;
            transaction.rounding_amount = RoundingAmount;
            transaction.rounding_amount_exclude_vat = RoundingAmountExcludeVat;
            transaction.version_code = Utility.Instance.VersionCalculate;
            // Merchant fee figures are recorded only when a fee is selected and its value is above
            // zero.
            if (_selectedMerchantFeeData != null && _selectedMerchantFeeData.value > 0)
            {
                transaction.merchant_fee = _selectedMerchantFeeData;
                transaction.merchant_fee_total = MerchantFeeAmount.ToDouble();
                transaction.merchant_fee_total_exclude_vat = MerchantFeeAmountExcludeVat.ToDouble();
            }

            transaction.total_vat = VatValue.ToDouble();
            // The grand total for change includes the rounding amount, e.g. total 187.5 plus
            // rounding 0.5 gives 188.
            double totalGrand = TotalPaid.Addition(RoundingAmount).ToDouble();
            // Both sides are rounded to two places half away from zero before subtracting, so
            // paying 200 against 188 gives change 12; a credit sale records the negative total,
            // e.g. -188.
            transaction.change = isSellOnCredit ? 0 - totalGrand : Math.Round(moneyPaid, 2, MidpointRounding.AwayFromZero).Subtract(Math.Round(totalGrand, 2, MidpointRounding.AwayFromZero)).ToDouble();
            // Foreign currency details are kept only for a single cash payment with a selected
            // exchange rate; change is always given in baht at rate 1.
            if (isNormalPaymentTypeCash && segmentDetails[0].selected_exchange_rate != null)
            {
                transaction.foreign_exchange = new ForeignExchange
                {
                    payment_selected_abbreviation = segmentDetails[0].selected_exchange_rate.abbreviation,
                    payment_symbol = segmentDetails[0].selected_exchange_rate.symbol,
                    payment_amt = segmentDetails[0].exchange_payment,
                    payment_rate = segmentDetails[0].selected_exchange_rate.rate,
                    change_selected_abbreviation = "THB",
                    change_symbol = "฿",
                    change_amt = transaction.change,
                    change_rate = 1
                };
            }

            // A selected shopping cart marks the sale as ecommerce; otherwise it is a front-store
            // sale.
            if (ShoppingCartSelected != null)
            {
                transaction.sales_channel = "ecommerce";
                transaction.shopping_cart = ShoppingCartSelected;
            }
            else
            {
                transaction.sales_channel = "front_store";
            }
            transaction.currency = ShopSetting.currency;
            // Multi-channel payment means more than one segment.
            transaction.multi_channel_payment = segmentDetails.Count > 1;

            transaction.client_uuid = Utility.Instance.GetClientUUID();

            transaction.product_tax_inclusive = true;
            transaction.vat_layout = ShopSetting.vat_layout;
            // The shop-level inclusive flag is the inverse of isTaxExclusive, while product prices
            // are always flagged tax inclusive.
            transaction.setting_shop_tax_inclusive = !isTaxExclusive;

            transaction.register_vat = isUseRegisterVat;
            transaction.enable_avoid_vat = isEnableAvoidVat;

            // Credit sales take the member type of the first segment; all others are recorded as
            // cash members.
            transaction.member_type_on_transaction = isSellOnCredit ? segmentDetails[0].member_type : (int)MemberType.Cash;
            return transaction;
        }

        private double OnGetTotalWeightOfProduct(List<Product> orderList)
        {
            // Adds weight times stock per product in decimal, e.g. 0.5 x 3 plus 1.2 x 1 gives 2.7;
            // an empty list gives 0.
            return orderList.Aggregate(decimal.Zero, (pre, current) => current.weight.Multiply(current.stock).Addition(pre)).ToDouble();
        }

        /// <summary>
        /// แยก logical role เพื่อ diagnostic — ไม่กระทบ state/lock
        /// </summary>
        private string QueueDiagRole()
        {
            // Child mode is checked first, so a device that is both child and parent reports
            // CHILD.
            if (isChildMode) return "CHILD";
            if (isOBLAREXParentMode() || isPrivateParentMode()) return "MASTER";
            return "NORMAL";
        }

        private void LogQueueDiag(string func, string detail)
        {
            // Any failure while gathering or writing the diagnostic is ignored so logging never
            // interrupts queue handling.
            try
            {
                int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
                // Reports whether the caller runs on the WPF dispatcher thread; false when no
                // Application exists.
                bool isUiThread = System.Windows.Application.Current != null
                    && System.Windows.Application.Current.Dispatcher.CheckAccess();
                string dev = Utility.Instance.SolveNorettings != null ? Utility.Instance.SolveNorettings.DeviceName : "";
                _log.Information($"[QUEUEDIAG] ts={DateTime.Now:HH:mm:ss.fff} role={QueueDiagRole()} device={dev} thread={tid}{(isUiThread ? "/UI" : "")} {func} :: {detail}");
            }
            catch { }
        }

        /// <summary>
        /// Returns the next receipt queue number for today and persists it; child devices get the
        /// current value unchanged, and any error returns 0.
        /// </summary>
        private async Task<int> OnRunQueueNumber()
        {
            // The same lock guards all three counters, so concurrent calls cannot read the same
            // value and issue duplicate numbers.
            await _queueNumberLock.WaitAsync();
            try
            {
                // Reloads the shared settings so a value written by another caller is seen before
                // incrementing.
                SolveNorettings = Utility.Instance.SolveNorettings;
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;

                /// เครื่อง Child ไม่ต้อง increment / reset / บันทึก เพื่อไม่ให้ counter กระโดด
                if (isChildMode)
                {
                    LogQueueDiag("OnRunQueueNumber", $"SKIP-child QueueNumber stays={SolveNorettings.QueueNumber}");
                    return SolveNorettings.QueueNumber;
                }

                //ปรับ logic ให้เป็นไปตามปกติ default timestamp
                String CalculateTodayDate = Utility.Instance.GetDateTimeCurrent();
                // A blank timestamp is set to now so the parse below has a value and the first
                // number of the day starts from the stored count.
                if (String.IsNullOrWhiteSpace(SolveNorettings.QueueTimestamp))
                {
                    SolveNorettings.QueueTimestamp = CalculateTodayDate;
                }
                var dateTimeStr = SolveNorettings.QueueTimestamp;
                // Compares calendar dates only, e.g. a timestamp from yesterday resets the counter
                // to 0, so the first number today is 1.
                var isExpired = DateTime.Now.Date != DateTime.Parse(dateTimeStr).Date;
                if (isExpired)
                {
                    SolveNorettings.QueueTimestamp = CalculateTodayDate;
                    SolveNorettings.QueueNumber = 0;
                }

                int before = SolveNorettings.QueueNumber;
                SolveNorettings.QueueNumber += 1;
                LogQueueDiag("OnRunQueueNumber", $"QueueNumber {before}->{SolveNorettings.QueueNumber} resetToday={isExpired}");

                // The shared settings are updated before the database write so other readers see
                // the new number even while it is being saved.
                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>() {
                        { "QueueTimestamp", SolveNorettings.QueueTimestamp },
                        { "QueueNumber", SolveNorettings.QueueNumber}
                    }, null);

                return SolveNorettings.QueueNumber;
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                return 0;
            }
            finally
            {
                _queueNumberLock.Release();
            }
        }

        /// <summary>
        /// Increments the order queue counter with the same lock and day reset as the receipt
        /// queue, but stores the result in OrderQueueNumber instead of returning it, and reports
        /// errors in an alert dialog.
        /// </summary>
        private async void OnRunOrderQueueNumber()
        {
            await _queueNumberLock.WaitAsync();
            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;

                /// เครื่อง Child ไม่ต้อง increment / reset / บันทึก เพื่อไม่ให้ counter กระโดด
                if (isChildMode)
                {
                    LogQueueDiag("OnRunOrderQueueNumber", $"SKIP-child OrderQueueNumber stays={SolveNorettings.OrderQueueNumber}");
                    return;
                }

                //ปรับ logic ให้เป็นไปตามปกติ default timestamp
                String CalculateTodayDate = Utility.Instance.GetDateTimeCurrent();
                if (String.IsNullOrWhiteSpace(SolveNorettings.OrderQueueTimestamp))
                {
                    SolveNorettings.OrderQueueTimestamp = CalculateTodayDate;
                }
                var dateTimeStr = SolveNorettings.OrderQueueTimestamp;
                var isExpired = DateTime.Now.Date != DateTime.Parse(dateTimeStr).Date;
                if (isExpired)
                {
                    SolveNorettings.OrderQueueTimestamp = CalculateTodayDate;
                    SolveNorettings.OrderQueueNumber = 0;
                }

                int before = SolveNorettings.OrderQueueNumber;
                // The property is set first and the settings value copied from it, so both hold
                // the same number.
                OrderQueueNumber = SolveNorettings.OrderQueueNumber + 1;
                SolveNorettings.OrderQueueNumber = OrderQueueNumber;
                LogQueueDiag("OnRunOrderQueueNumber", $"OrderQueueNumber {before}->{OrderQueueNumber} resetToday={isExpired}");

                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>(){
                        { "OrderQueueTimestamp", SolveNorettings.OrderQueueTimestamp },
                        { "OrderQueueNumber", SolveNorettings.OrderQueueNumber }
                }, null);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
            finally
            {
                _queueNumberLock.Release();
            }
        }

        /// <summary>
        /// Builds a pause-sale record and its product list from a transaction; the products are a
        /// JSON copy of the order list, and amount counts order lines, not quantities.
        /// </summary>
        public (PauseSale pauseSale, List<Product> productList) GeneratePauseSale(TransactionData transaction, int queue, string note = null)
        {
            List<Product> productList = Utility.Instance.DeserializeObjectList<Product>(Utility.Instance.SerializeObject(transaction.order_list));
            PauseSale tmpSale = new PauseSale()
            {
                createAt = transaction.start_timestamp,
                timestamp = transaction.timestamp,
                member = Utility.Instance.SerializeObject(transaction.buyer_detail),
                staff = Utility.Instance.SerializeObject(transaction.staff_detail),
                actual_staff_detail = Utility.Instance.SerializeObject(transaction.actual_staff_detail),
                note = ReceiptComment,
                product_list = Utility.Instance.SerializeObject(productList),
                amount = productList.Count,
                total = transaction.grand_total
            };
            if (SolveNorettings.isEnableQueuePauseSale)
            {
                // The queue number is stored only when pause-sale queues are enabled; otherwise it
                // stays at its default and the name below uses no queue text.
                tmpSale.queue_number = queue;
            }
            if (SolveNorettings.isEnableRestaurant)
            {
                // Restaurant pause sales start their increment number at 1.
                tmpSale.increment_number = 1;
            }
            var outputName = "";
            // Name precedence: a food delivery number first, then take-away text with the queue
            // number when it is above 0, then plain take-away text.
            outputName = !string.IsNullOrWhiteSpace(FoodDeliveryNumber) ? FoodDeliveryNumber :
                tmpSale.queue_number > 0 ? $"สั่งกลับบ้านคิวที่ {tmpSale.queue_number}" :
                "สั่งกลับบ้าน";

            //ถ้ามี note ให้เพิ่มก่อนคิว โดยแยกจาก "สั่งกลับบ้าน" ด้วย " | "

            if (!string.IsNullOrWhiteSpace(note))
            {
                // A note replaces all of the above, e.g. note "Grab" with queue 7 gives "Grab |
                // คิวที่ 7", and with no queue just "Grab".
                outputName = tmpSale.queue_number > 0 ? $"{note} | คิวที่ {tmpSale.queue_number}" : $"{note}";
            }
            tmpSale.name = outputName;
            tmpSale.title = outputName;
            return (tmpSale, productList);
        }

        /// <summary>
        /// Increments the pause-sale queue counter with the same lock, day reset, child skip and
        /// persistence as the receipt queue, returning 0 on error.
        /// </summary>
        private async Task<int> OnRunPauseSaleQueueNumber()
        {
            await _queueNumberLock.WaitAsync();
            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;

                /// เครื่อง Child ไม่ต้อง increment / reset / บันทึก เพื่อไม่ให้ counter กระโดด
                if (isChildMode)
                {
                    LogQueueDiag("OnRunPauseSaleQueueNumber", $"SKIP-child PauseSaleQueueNumber stays={SolveNorettings.PauseSaleQueueNumber}");
                    return SolveNorettings.PauseSaleQueueNumber;
                }

                //ปรับ logic ให้เป็นไปตามปกติ default timestamp
                String CalculateTodayDate = Utility.Instance.GetDateTimeCurrent();
                if (String.IsNullOrWhiteSpace(SolveNorettings.PauseSaleQueueTimestamp))
                {
                    SolveNorettings.PauseSaleQueueTimestamp = CalculateTodayDate;
                }
                var dateTimeStr = SolveNorettings.PauseSaleQueueTimestamp;
                var isExpired = DateTime.Now.Date != DateTime.Parse(dateTimeStr).Date;
                if (isExpired)
                {
                    SolveNorettings.PauseSaleQueueTimestamp = CalculateTodayDate;
                    SolveNorettings.PauseSaleQueueNumber = 0;
                }

                int before = SolveNorettings.PauseSaleQueueNumber;
                SolveNorettings.PauseSaleQueueNumber += 1;
                LogQueueDiag("OnRunPauseSaleQueueNumber", $"PauseSaleQueueNumber {before}->{SolveNorettings.PauseSaleQueueNumber} resetToday={isExpired}");

                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>() {
                        { "PauseSaleQueueTimestamp", SolveNorettings.PauseSaleQueueTimestamp },
                        { "PauseSaleQueueNumber", SolveNorettings.PauseSaleQueueNumber}
                    }, null);

                return SolveNorettings.PauseSaleQueueNumber;
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                return 0;
            }
            finally
            {
                _queueNumberLock.Release();
            }
        }

        /// <summary>
        /// เพิ่มคิวเข้าระบบแสดงผล โดย OBLAREX ทำหน้าที่เป็น Backend ในการจัดการคิว
        /// และส่งข้อมูลไปยัง Server ที่จะแสดงผลบนจอ
        /// </summary>
        private void AddQueueToDisplaySystem(string queueNumber)
        {
            try
            {
                // The displayed number is the receipt prefix, with the translated "NotShow" text
                // removed, followed by the queue number.
                var data = GetQueueDisplayData();

                /// เพิ่มคิวเข้าไปในระบบ
                string formattedQueueNumber = (Utility.Instance.SolveNorettings.QueueReceiptPrefix ?? "").Replace("NotShow".Translate(), "") + queueNumber;

                // กัน queue ซ้ำ — ไม่ให้แยกซ้ำใน display (พิมพ์ซ้ำคิวเดิม = return queueNumber เดิม)
                if (data.currentPreparing == formattedQueueNumber
                    || (data.upcomingQueues != null && data.upcomingQueues.Contains(formattedQueueNumber))
                    || (data.readyQueues != null && data.readyQueues.Contains(formattedQueueNumber)))
                {
                    // A number already preparing, upcoming or ready is left as is, so reprinting a
                    // receipt with the same queue does not add it twice.
                    LogQueueDiag("AddQueueToDisplaySystem", $"DUPLICATE-skip formatted='{formattedQueueNumber}' input='{queueNumber}' counter={data.queueCounter}");
                    return;
                }

                LogQueueDiag("AddQueueToDisplaySystem", $"ADD formatted='{formattedQueueNumber}' input='{queueNumber}' counterBefore={data.queueCounter} currentPreparing='{data.currentPreparing}'");

                // ถ้าไม่มีคิวที่กำลังเตรียม ให้เป็นคิวปัจจุบัน
                if (string.IsNullOrEmpty(data.currentPreparing))
                {
                    // The first queue becomes the one being prepared; later queues wait in the
                    // upcoming list in arrival order.
                    data.currentPreparing = formattedQueueNumber;
                }
                else
                {
                    if (data.upcomingQueues == null) data.upcomingQueues = new List<string>();
                    data.upcomingQueues.Add(formattedQueueNumber);
                }

                // อัพเดทตัวนับคิว
                if (int.TryParse(queueNumber, out int queueNum) && queueNum >= data.queueCounter)
                {
                    // The counter only moves forward, e.g. input "15" with counter 10 sets it to
                    // 16, while a lower or non-numeric input leaves it unchanged.
                    data.queueCounter = queueNum + 1;
                }

                // บันทึกและเผยแพร่ข้อมูล
                SaveQueueDisplayDataAndPublishMQTT(data);
                // The update event is published after saving so listeners read the new state.
                _ea.GetEvent<QueueDisplayDataUpdatedEvent>().Publish();
            }
            catch (Exception ex)
            {
                // Errors are only logged; the queue is then not shown on the display.
                _logError.Error(ex, $"Error adding queue to display system: {ex.Message}");
            }
        }

        /// <summary>
        /// ดึงข้อมูลระบบแสดงคิวจาก ExtraSettings
        /// </summary>
        private QueueDisplayData GetQueueDisplayData()
        {
            // Returns the stored display history when present; otherwise a default with counter 1
            // and empty lists that is not saved here.
            var extraSettings = SolveNorettings.ExtraSettingsObj;
            if (extraSettings?.queueDisplayHistory != null)
            {
                return extraSettings.queueDisplayHistory;
            }

            // สร้างข้อมูลเริ่มต้น
            return new QueueDisplayData
            {
                queueCounter = 1,
                currentPreparing = null,
                upcomingQueues = new List<string>(),
                readyQueues = new List<string>()
            };
        }
    }
}
