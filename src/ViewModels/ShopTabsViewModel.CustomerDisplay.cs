/*
 * Runs the per-item and whole-bill discount dialogs, feeds the customer-facing display, and plays
 * the scan and payment sounds for the shop tab screen. A discount dialog opens the numpad, clamps
 * the entered value, and stores it on the product or in DiscountBillValue. It then refreshes the
 * order view, the payment view and the customer display, in that order. Each display method fills
 * the shared CustomerDisplayData from current totals and sends it straight to a dot-matrix or
 * seven-segment device on the configured port, or publishes it through CurrentOrderSentEvent for
 * any other display type. OrderDict holds one cloned product per display key, with the most
 * recently changed item moved to the front, and findKeyOrderedDictionary supplies those keys.
 */
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;



namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Event Handling

        /// <summary>
        /// ลดราคาสินค้า
        /// </summary>
        private void OpenNumpadForDiscountBaht(Product product)
        {
            // The numpad opens pre-filled with the product's current discount amount, so
            // re-editing starts from the existing value.
            DialogParameters param = new DialogParameters();
            param.Add("Title", "ส่วนลด");
            param.Add("ValueNumpad", product.cost_discount_price);
            param.Add("NumpadType", NumpadType.Price);
            param.Add("isKioskMode", isKioskMode);

            _dialogService.ShowDialogSafe("NumpadView", param, (r) =>
            {
                // The sale price is computed when the dialog closes, not when it opens, so it
                // reflects the member, order lines and rounding settings at that moment; it caps
                // the discount below.
                double priceSale = ShopHelper.Instance.GetProductPrice(product, SelectedMember, OrderProductList.ToList(), SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue, RelationPriceParentDict, RelationPriceDict).ToDouble();

                // Any result other than OK leaves the product untouched and skips all refreshes.
                if (r.Result == ButtonResult.OK)
                {
                    double value = r.Parameters.GetValue<double>("ValueNumpad");
                    // Entering 0 clears the discount flag, which removes an existing item
                    // discount.
                    product.discount_status = value > 0;
                    // Clamps to the sale price: with a sale price of 120 and an entry of 150, the
                    // discount becomes 120, so the line can reach zero but cannot go negative.
                    var discountPrice = value <= priceSale ? value : priceSale;
                    // Products with rounding enabled pass the clamped amount and the sale price
                    // through the order price rounding rule; other products store the clamped
                    // amount unchanged.
                    product.cost_discount_price = product.enable_rounding ? Utility.Instance.AdjustProductDiscountRounding(discountPrice, priceSale, SolveNorettings.OrderPriceRoundingRule) : discountPrice;
                    // The order view is refreshed first so that the payment view and the customer
                    // display read totals that already include the new discount.
                    UpdateTotalPaidToOrderView(product, true);
                    UpdateTotalPaidToPaymentView();
                    // Moves this product to the front of the customer display list as the latest
                    // change.
                    UpdateCustomerDisplayData(product);
                }
            });
        }


        /// <summary>
        /// ลดราคาเป็น %
        /// </summary>
        /// <param name="product"></param>
        private void OpenNumpadForDiscountPercent(Product product)
        {
            DialogParameters param = new DialogParameters();
            param.Add("Title", "ส่วนลด");
            // Same dialog setup as the baht discount, including the Price numpad type, so the
            // percentage is typed as a plain number.
            param.Add("ValueNumpad", product.cost_discount_price);
            param.Add("NumpadType", NumpadType.Price);
            param.Add("isKioskMode", isKioskMode);
            _dialogService.ShowDialogSafe("NumpadView", param, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    double value = r.Parameters.GetValue<double>("ValueNumpad");
                    product.discount_status = value > 0;
                    // The percentage is capped at 100 and stored in the same cost_discount_price
                    // field as the baht discount; an entry of 130 becomes 100. No rounding rule is
                    // applied here.
                    product.cost_discount_price = value <= 100 ? value : 100;
                    UpdateTotalPaidToOrderView(product, true);
                    UpdateTotalPaidToPaymentView();
                    UpdateCustomerDisplayData(product);
                }
            });
        }


        /// <summary>
        /// ลดราคา ฿ ทั้งบิล
        /// </summary>
        private void OpenNumpadForDiscountBahtAll()
        {
            DialogParameters param = new DialogParameters();
            param.Add("Title", "ส่วนลด");
            // Pre-filled with the current bill discount.
            param.Add("ValueNumpad", DiscountBillValue);
            param.Add("NumpadType", NumpadType.Price);
            param.Add("isKioskMode", isKioskMode);
            _dialogService.ShowDialogSafe("NumpadView", param, (r) =>
            {
                // The bill discount is accepted only on OK, and only while the amount to pay is
                // not negative.
                if (r.Result == ButtonResult.OK && TotalPaid >= 0)
                {
                    double value = r.Parameters.GetValue<double>("ValueNumpad");
                    // A bill discount larger than the pre-discount total is ignored rather than
                    // clamped, so the old DiscountBillValue stays; with a total of 500, entering
                    // 600 changes nothing.
                    if (value <= TotalPriceExcludeDiscount.ToDouble())
                    {
                        // The value goes through the bill rounding rule, measured against the
                        // pre-discount total, before it is stored.
                        DiscountBillValue = Utility.Instance.AdjustBillDiscountRounding(value.ToDecimal(), TotalPriceExcludeDiscount, SolveNorettings.RoundingRule);
                        UpdateTotalPaidToPaymentView();
                        // Only the totals on the display are refreshed; the item list is left as
                        // it is because no item changed.
                        UpdateTotalPaidCustomerDisplay();
                    }
                }
            });
        }

        /// <summary>
        /// ลดราคา % ทั้งบิล
        /// </summary>
        private void OpenNumpadForDiscountPercentAll()
        {
            DialogParameters param = new DialogParameters();
            param.Add("Title", "ส่วนลด");
            param.Add("ValueNumpad", DiscountBillValue);
            param.Add("NumpadType", NumpadType.Price);
            param.Add("isKioskMode", isKioskMode);
            _dialogService.ShowDialogSafe("NumpadView", param, (r) =>
            {
                if (r.Result == ButtonResult.OK && TotalPriceExcludeDiscount >= 0)
                {
                    double value = r.Parameters.GetValue<double>("ValueNumpad");
                    // Capped at 100 like the item percentage and stored in the same
                    // DiscountBillValue as the baht bill discount, with no rounding step; an entry
                    // of 150 becomes 100.
                    DiscountBillValue = value <= 100 ? value.ToDecimal() : 100;
                    UpdateTotalPaidToPaymentView();
                    UpdateTotalPaidCustomerDisplay();
                }
            });
        }

        /// <summary>
        /// Shows the finished transaction on the customer display with status "success". It uses
        /// the stored transaction figures, except that VAT, merchant fee and service charge rate
        /// still come from the view model's live values.
        /// </summary>
        private void UpdateTransactionCustomerDisplay(TransactionData transaction)
        {
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                var portCustomerDisplay = SolveNorettings.PortCOMCustomerDisplay;
                // Empties the item list so the next order starts from a blank display list.
                OrderDict.Clear();
                // The displayed total is the amount before discount. With a service charge it is
                // before_service_charge plus discount. For VAT-registered prices that exclude VAT
                // it is sub_total plus sub_total_exclude_vat plus discount. Otherwise it is
                // grand_total plus discount, so a grand total of 90 with a discount of 10 shows a
                // total of 100.
                if (transaction.service_charge_total > 0)
                    CustomerDisplayData.total =
                        transaction.before_service_charge.Addition(transaction.discount).ToDouble();
                else
                    CustomerDisplayData.total = transaction.register_vat && !transaction.product_tax_inclusive
                        ? (transaction.sub_total.Addition(transaction.sub_total_exclude_vat)).Addition(transaction.discount).ToDouble()
                        : (transaction.grand_total.Addition(transaction.discount)).ToDouble();
                CustomerDisplayData.discount = transaction.discount;
                CustomerDisplayData.grand_total = transaction.grand_total;
                CustomerDisplayData.tax = VatValue.ToDouble();
                CustomerDisplayData.tax_percent = VatPercentDisplay;
                CustomerDisplayData.rounding_amount = transaction.rounding_amount;
                CustomerDisplayData.rounding_amount_exclude_vat = transaction.rounding_amount_exclude_vat;
                CustomerDisplayData.merchant_fee = _selectedMerchantFeeData;
                CustomerDisplayData.merchant_fee_total = MerchantFeeAmount.ToDouble();
                CustomerDisplayData.merchant_fee_total_exclude_vat = MerchantFeeAmountExcludeVat.ToDouble();
                CustomerDisplayData.service_charge_percent = ServiceChargeRate;
                CustomerDisplayData.service_charge_total = transaction.service_charge_total;
                CustomerDisplayData.paid = transaction.paid;
                CustomerDisplayData.change = transaction.change;
                CustomerDisplayData.status = "success";
                // The setting holds the enum's numeric value as text, which is why it is compared
                // with ToString("D") and parsed back with Enum.Parse below.
                var customerDisplayType = SolveNorettings.CustomerDisplayType;
                var isUseCustomerDisplayHID = customerDisplayType.Equals(CustomerDisplay.DotMatrix.ToString("D"));
                var isUseCustomerDisplaySevenSeg = customerDisplayType.Equals(CustomerDisplay.SevenSegment.ToString("D"));

                // Dot-matrix and seven-segment units are written directly on the configured port;
                // every other display type receives the data through CurrentOrderSentEvent.
                if (isUseCustomerDisplayHID || isUseCustomerDisplaySevenSeg)
                {
                    var cusomerDisplay = (CustomerDisplay)Enum.Parse(typeof(CustomerDisplay), customerDisplayType);
                    CustomerDisplayHelper.SetTotalChangeCustomerDisplay(CustomerDisplayData, portCustomerDisplay,
                        cusomerDisplay);
                }
                else
                    _ea.GetEvent<CurrentOrderSentEvent>().Publish(CustomerDisplayData);
            }
        }

        /// <summary>
        /// Picks the key that identifies a product on the customer display, checking flags in a
        /// fixed order: topping code, digital weight code, quick sale code, first serial number,
        /// first SKU id, then product id. The first set flag wins even if its code is empty, and
        /// the serial and SKU keys are used only when their lists have entries. Lines with the same
        /// key share one display entry.
        /// </summary>
        private string findKeyOrderedDictionary(Product product)
        {
            string id;

            if (product.enable_topping == true)
            {
                id = product.topping_code;
            }
            else if (product.status_digital_weight == true)
            {
                id = product.digital_weight_code;
            }
            else if (product.quick_sale_status == true)
            {
                id = product.quick_sale_code;
            }
            else if (product.status_serial_number == true && (product.serial_numbers?.Count > 0))
            {
                id = product.serial_numbers[0].serial_number;
            }
            else if (product.attribute_status == true && (product.sku_list?.Count > 0))
            {
                id = product.sku_list[0]._id;
            }
            else
            {
                id = product._id;
            }

            return id;
        }

        /// <summary>
        /// ตั้งค่า default ของ customer display
        /// </summary>
        private void SetDefaultCustomerDisplay()
        {
            // Resets the display to idle. The item list is cleared and CustomerDisplayData is
            // replaced, so no figures from the last order remain, and hardware displays show the
            // two configured welcome lines.
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                var portCustomerDisplay = SolveNorettings.PortCOMCustomerDisplay;
                var welcomeLine1CustomerDisplay = SolveNorettings.TextLineFirstCustomerDisplay;
                var welcomeLine2CustomerDisplay = SolveNorettings.TextLineSecondCustomerDisplay;
                // Uses a null-conditional call, unlike the other methods, so this reset can run
                // before OrderDict exists.
                OrderDict?.Clear();
                // A fresh object drops the previous sale's order list and any QR image; event
                // subscribers receive only status "clear".
                CustomerDisplayData = new();
                CustomerDisplayData.status = "clear";
                var customerDisplayType = SolveNorettings.CustomerDisplayType;
                var isUseCustomerDisplayHID = customerDisplayType.Equals(CustomerDisplay.DotMatrix.ToString("D"));
                var isUseCustomerDisplaySevenSeg = customerDisplayType.Equals(CustomerDisplay.SevenSegment.ToString("D"));

                if (isUseCustomerDisplayHID || isUseCustomerDisplaySevenSeg)
                {
                    var cusomerDisplay = (CustomerDisplay)Enum.Parse(typeof(CustomerDisplay), customerDisplayType);
                    CustomerDisplayHelper.SetDefaultCustomerDisplay(welcomeLine1CustomerDisplay, welcomeLine2CustomerDisplay, portCustomerDisplay,
                        cusomerDisplay);
                }
                else
                    _ea.GetEvent<CurrentOrderSentEvent>().Publish(CustomerDisplayData);
            }
        }

        /// <summary>
        /// อัพเดทข้อมูล customer display
        /// </summary>
        private void UpdateTotalPaidCustomerDisplay()
        {
            // Refreshes the money figures with status "process" and sends the item list in
            // CustomerDisplayData.order unchanged; the bill discount dialogs call it after storing
            // a value.
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                var portCustomerDisplay = SolveNorettings.PortCOMCustomerDisplay;
                // The total is the pre-discount amount: Total plus DiscountAll, or
                // BeforeServiceCharge plus DiscountAll when the service charge is positive.
                CustomerDisplayData.total = ServiceChargeValue <= 0 ? (Total.Addition(DiscountAll)).ToDouble()
                    : (BeforeServiceCharge.Addition(DiscountAll)).ToDouble();
                CustomerDisplayData.discount = DiscountAll.ToDouble();
                CustomerDisplayData.grand_total = TotalPaid.ToDouble();
                CustomerDisplayData.tax = VatValue.ToDouble();
                CustomerDisplayData.tax_percent = VatPercentDisplay;
                CustomerDisplayData.rounding_amount = RoundingAmount;
                CustomerDisplayData.rounding_amount_exclude_vat = RoundingAmountExcludeVat;
                CustomerDisplayData.merchant_fee = _selectedMerchantFeeData;
                CustomerDisplayData.merchant_fee_total = MerchantFeeAmount.ToDouble();
                CustomerDisplayData.merchant_fee_total_exclude_vat = MerchantFeeAmountExcludeVat.ToDouble();
                CustomerDisplayData.service_charge_percent = ServiceChargeRate;
                CustomerDisplayData.service_charge_total = ServiceChargeValue.ToDouble();
                CustomerDisplayData.status = "process";
                var customerDisplayType = SolveNorettings.CustomerDisplayType;
                var isUseCustomerDisplayHID = customerDisplayType.Equals(CustomerDisplay.DotMatrix.ToString("D"));
                var isUseCustomerDisplaySevenSeg = customerDisplayType.Equals(CustomerDisplay.SevenSegment.ToString("D"));

                if (isUseCustomerDisplayHID || isUseCustomerDisplaySevenSeg)
                {
                    var cusomerDisplay = (CustomerDisplay)Enum.Parse(typeof(CustomerDisplay), customerDisplayType);
                    CustomerDisplayHelper.SetDataCustomerDisplay(CustomerDisplayData, portCustomerDisplay,
                        cusomerDisplay);
                }
                else
                    _ea.GetEvent<CurrentOrderSentEvent>().Publish(CustomerDisplayData);
            }
        }

        /// <summary>
        /// อัพเดทข้อมูล customer display
        /// </summary>
        private void UpdateOrderCustomerDisplay(Product product = null, bool forceClear = false)
        {
            // Rebuilds the whole display list from OrderProductList while keeping one item at the
            // top: the given product if there is one, otherwise the item that was first before the
            // rebuild.
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                var portCustomerDisplay = SolveNorettings.PortCOMCustomerDisplay;
                string idOrderFirst = "";
                Product productFirst = null;
                // Before clearing, finds the current first display entry and the order line with
                // the same key, so that line can be put back on top after the rebuild.
                if (OrderDict.Keys.Count > 0)
                {
                    var productsOrigin = CustomerDisplayHelper.getOrderedDictionary(OrderDict.Values, OrderDict.Keys.Count);

                    Product productFirstOrigin = productsOrigin[0];
                    idOrderFirst = findKeyOrderedDictionary(productFirstOrigin);
                    // Looks up the live order line instead of reusing the stored clone, so the
                    // restored top item shows its current values; the result is null if that line
                    // has been removed.
                    productFirst = OrderProductList.Where(order =>
                    {
                        string orderID = findKeyOrderedDictionary(order);
                        return string.Equals(orderID, idOrderFirst);
                    }).FirstOrDefault();
                }
                OrderDict.Clear();
                // Iterates over a copy of the list. Lines with a blank key are skipped, and when
                // several lines share a key only the first is kept. Each entry is a clone, so
                // later edits to order lines reach the display only at the next refresh.
                OrderProductList.ToList().ForEach(order =>
                {
                    var idOrder = findKeyOrderedDictionary(order);
                    if (!string.IsNullOrWhiteSpace(idOrder) && !OrderDict.Contains(idOrder))
                    {
                        OrderDict.Add(idOrder, order.Clone());
                    }
                });
                // A given product goes to index 0, replacing any entry with the same key; the
                // product is ignored when the order is empty.
                if (OrderProductList.Count > 0 && product != null)
                {
                    var objProduct = product.Clone();
                    string id = findKeyOrderedDictionary(objProduct);
                    var isIDInDict = OrderDict.Contains(id);
                    if (isIDInDict)
                    {
                        OrderDict.Remove(id);
                    }
                    OrderDict.Insert((0), id, objProduct);
                }
                else if (!string.IsNullOrWhiteSpace(idOrderFirst) && productFirst is not null)
                {
                    OrderDict.Remove(idOrderFirst);
                    OrderDict.Insert((0), idOrderFirst, productFirst.Clone());
                }
                // CustomerDisplayData holds a reference to OrderDict itself, so later changes to
                // OrderDict also appear in CustomerDisplayData.order.
                CustomerDisplayData.order = OrderDict;
                CustomerDisplayData.total = ServiceChargeValue <= 0 ? (Total.Addition(DiscountAll)).ToDouble()
                    : (BeforeServiceCharge.Addition(DiscountAll)).ToDouble();
                CustomerDisplayData.discount = DiscountAll.ToDouble();
                CustomerDisplayData.grand_total = TotalPaid.ToDouble();
                CustomerDisplayData.tax = VatValue.ToDouble();
                CustomerDisplayData.tax_percent = VatPercentDisplay;
                CustomerDisplayData.rounding_amount = RoundingAmount;
                CustomerDisplayData.rounding_amount_exclude_vat = RoundingAmountExcludeVat;
                CustomerDisplayData.merchant_fee = _selectedMerchantFeeData;
                CustomerDisplayData.merchant_fee_total = MerchantFeeAmount.ToDouble();
                CustomerDisplayData.merchant_fee_total_exclude_vat = MerchantFeeAmountExcludeVat.ToDouble();
                CustomerDisplayData.service_charge_percent = ServiceChargeRate;
                CustomerDisplayData.service_charge_total = ServiceChargeValue.ToDouble();
                // Of the display methods here, only this one sets the buyer from the selected
                // member.
                CustomerDisplayData.buyer = SelectedMember;
                // With forceClear, the full list is sent with status "clear" instead of "process".
                CustomerDisplayData.status = forceClear == true ? "clear" : "process";
                var customerDisplayType = SolveNorettings.CustomerDisplayType;
                var isUseCustomerDisplayHID = customerDisplayType.Equals(CustomerDisplay.DotMatrix.ToString("D"));
                var isUseCustomerDisplaySevenSeg = customerDisplayType.Equals(CustomerDisplay.SevenSegment.ToString("D"));

                if (isUseCustomerDisplayHID || isUseCustomerDisplaySevenSeg)
                {
                    var cusomerDisplay = (CustomerDisplay)Enum.Parse(typeof(CustomerDisplay), customerDisplayType);
                    CustomerDisplayHelper.SetDataCustomerDisplay(CustomerDisplayData, portCustomerDisplay, cusomerDisplay);
                }
                
                else
                    _ea.GetEvent<CurrentOrderSentEvent>().Publish(CustomerDisplayData);
            }
        }

        /// <summary>
        /// อัพเดทข้อมูล customer display แยกมาเพราะถูก update ล่าสุด
        /// </summary>
        private void UpdateCustomerDisplayData(Product product)
        {
            // Does not rebuild the list. It moves this product's clone to index 0, replacing its
            // old entry, and resends all totals; the item discount dialogs call it after a change.
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                var portCustomerDisplay = SolveNorettings.PortCOMCustomerDisplay;
                // Cloned so the display keeps the product's values as of this change.
                var objProduct = product.Clone();
                string id = findKeyOrderedDictionary(objProduct);
                var isIDInDict = OrderDict.Contains(id);
                if (isIDInDict)
                {
                    OrderDict.Remove(id);
                }
                OrderDict.Insert((0), id, objProduct);

                CustomerDisplayData.order = OrderDict;
                CustomerDisplayData.total = ServiceChargeValue <= 0 ? (Total.Addition(DiscountAll)).ToDouble()
                    : (BeforeServiceCharge.Addition(DiscountAll)).ToDouble();
                CustomerDisplayData.discount = DiscountAll.ToDouble();
                CustomerDisplayData.grand_total = TotalPaid.ToDouble();
                CustomerDisplayData.tax = VatValue.ToDouble();
                CustomerDisplayData.tax_percent = VatPercentDisplay;
                CustomerDisplayData.rounding_amount = RoundingAmount;
                CustomerDisplayData.rounding_amount_exclude_vat = RoundingAmountExcludeVat;
                CustomerDisplayData.merchant_fee = _selectedMerchantFeeData;
                CustomerDisplayData.merchant_fee_total = MerchantFeeAmount.ToDouble();
                CustomerDisplayData.merchant_fee_total_exclude_vat = MerchantFeeAmountExcludeVat.ToDouble();
                CustomerDisplayData.service_charge_percent = ServiceChargeRate;
                CustomerDisplayData.service_charge_total = ServiceChargeValue.ToDouble();
                CustomerDisplayData.status = "process";
                // Any QR image set earlier is dropped from the data sent with this update.
                CustomerDisplayData.promptPayQRCodeImage = null;
                var customerDisplayType = SolveNorettings.CustomerDisplayType;
                var isUseCustomerDisplayHID = customerDisplayType.Equals(CustomerDisplay.DotMatrix.ToString("D"));
                var isUseCustomerDisplaySevenSeg = customerDisplayType.Equals(CustomerDisplay.SevenSegment.ToString("D"));

                if (isUseCustomerDisplayHID || isUseCustomerDisplaySevenSeg)
                {
                    var cusomerDisplay = (CustomerDisplay)Enum.Parse(typeof(CustomerDisplay), customerDisplayType);
                    CustomerDisplayHelper.SetDataCustomerDisplay(CustomerDisplayData, portCustomerDisplay,
                        cusomerDisplay);
                }
                else
                    _ea.GetEvent<CurrentOrderSentEvent>().Publish(CustomerDisplayData);
            }
        }

        /// <summary>
        /// อัพเดทข้อมูลลบ order แยกมาเพราะถูก update ล่าสุด
        /// </summary>
        private void DeleteCustomerDisplayData(Product product)
        {
            // Removes the product's entry by its display key and resends the totals.
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                var portCustomerDisplay = SolveNorettings.PortCOMCustomerDisplay;
                // The key is recomputed from the product's current flags, so it matches the stored
                // entry only if those flags are the same as when the entry was added.
                var id = findKeyOrderedDictionary(product);
                CustomerDisplayData.order.Remove(id);
                CustomerDisplayData.total = ServiceChargeValue <= 0 ? (Total.Addition(DiscountAll)).ToDouble()
                    : (BeforeServiceCharge.Addition(DiscountAll)).ToDouble();
                CustomerDisplayData.discount = DiscountAll.ToDouble();
                CustomerDisplayData.grand_total = TotalPaid.ToDouble();
                CustomerDisplayData.tax = VatValue.ToDouble();
                CustomerDisplayData.tax_percent = VatPercentDisplay;
                CustomerDisplayData.rounding_amount = RoundingAmount;
                CustomerDisplayData.rounding_amount_exclude_vat = RoundingAmountExcludeVat;
                CustomerDisplayData.merchant_fee = _selectedMerchantFeeData;
                CustomerDisplayData.merchant_fee_total = MerchantFeeAmount.ToDouble();
                CustomerDisplayData.merchant_fee_total_exclude_vat = MerchantFeeAmountExcludeVat.ToDouble();
                CustomerDisplayData.service_charge_percent = ServiceChargeRate;
                CustomerDisplayData.service_charge_total = ServiceChargeValue.ToDouble();
                // Deleting the last line leaves OrderProductList empty, so the display receives
                // status "clear".
                CustomerDisplayData.status = OrderProductList.Count > 0 ? "process" : "clear";
                var customerDisplayType = SolveNorettings.CustomerDisplayType;
                var isUseCustomerDisplayHID = customerDisplayType.Equals(CustomerDisplay.DotMatrix.ToString("D"));
                var isUseCustomerDisplaySevenSeg = customerDisplayType.Equals(CustomerDisplay.SevenSegment.ToString("D"));

                if (isUseCustomerDisplayHID || isUseCustomerDisplaySevenSeg)
                {
                    var cusomerDisplay = (CustomerDisplay)Enum.Parse(typeof(CustomerDisplay), customerDisplayType);
                    CustomerDisplayHelper.SetDataCustomerDisplay(CustomerDisplayData, portCustomerDisplay,
                        cusomerDisplay);
                }
                else
                    _ea.GetEvent<CurrentOrderSentEvent>().Publish(CustomerDisplayData);
            }
        }

        /// <summary>
        /// เล่นเสียงเมื่อสแกนสินค้าพบ (สำเร็จ)
        /// </summary>
        private void PlaySoundSuccess()
        {
            // Plays only when the player was loaded and the setting is on; a null player is
            // skipped without error.
            if (playerProductSuccess is not null && SolveNorettings.isEnableScanSuccessSound)
            {
                playerProductSuccess.Play();
            }
        }

        /// <summary>
        /// เล่นเสียงเมื่อสแกนสินค้าไม่พบ
        /// </summary>
        private void PlaySoundNotFound()
        {
            // Same guard as the success sound, using the failure sound setting.
            if (playerProductNotFound is not null && SolveNorettings.isEnableScanFailureSound)
            {
                playerProductNotFound.Play();
            }
        }

        /// <summary>
        /// เล่นเสียงเมื่อ ชำระเงินสําเร็จ
        /// </summary>
        private void PlaySoundPaymentSuccess()
        {
            if (SolveNorettings.isEnablePaymentSuccessSound)
            {
                // The default and custom payment sounds are separate players; the flag picks one,
                // and the other is not used as a fallback when the chosen player is null.
                if (SolveNorettings.isPaymentSuccessSoundDefault == true)
                {
                    if (playerPaymentSuccessDefault is not null)
                    {
                        playerPaymentSuccessDefault.Play();
                    }
                }
                else
                {
                    if (playerPaymentSuccessCustom is not null)
                    {
                        playerPaymentSuccessCustom.Play();
                    }
                }
            }
        }

        #endregion Event Handling

        #region Utilities

        /// <summary>
        /// get vat จากหน้าร้าน
        /// </summary>
        private double GetVatRate()
        {
            // Returns VAT as a fraction, so a vat_rate of 7 gives 0.07. A null ShopSetting, or a
            // shop not registered for VAT, gives 0.
            if (ShopSetting is not null)
            {
                if (ShopSetting.register_vat == false)
                    return 0;
                else
                    return ShopSetting.vat_rate.Divide(100).ToDouble();
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// คิดเป็น เปอร์เซ็นต์ ของ service charge
        /// </summary>
        private double GetServiceChargePercent()
        {
            // Converts the configured percentage to a fraction, so 10 becomes 0.1.
            return SolveNorettings.ServiceChargeRate.Divide(100).ToDouble();
        }

        /// <summary>
        /// For each discount promotion, collects the covered products and each one's share of the
        /// promotion discount. VAT products are counted at full stock, and products that exclude
        /// VAT fill what remains of the maximum quantity, in list order. The discount is then split
        /// in proportion to each product's price including VAT times its stock.
        /// </summary>
        private List<Product> GetProductsIncludeDiscountPromotion()
        {
            List<Product> newProductList = new List<Product>();

            DiscountPromotionList.ForEach(promotion =>
            {
                List<Product> products = new List<Product>();
                var amountPromotion = promotion.qty_max;
                var inputProducts = promotion.inputProducts;
                var discountPromotion = promotion.discount_max;
                // A promotion with no input products adds nothing, and the loop moves on to the
                // next promotion.
                if (inputProducts is null) return;
                List<Product> inputVatProducts = inputProducts.FindAll(product => !product.exclude_vat);

                decimal inputAmountVatProducts = inputVatProducts.Aggregate(0.0.ToDecimal(), (pre, current) => pre.Addition(current.stock));

                // These are the same instances as in inputProducts, so the promotion_discount set
                // below is written onto the promotion's own products; only the non-VAT items are
                // cloned.
                inputVatProducts.ForEach(item =>
                {
                    products.Add(item);
                });

                List<Product> inputNonVatProducts = inputProducts.FindAll(product => product.exclude_vat);

                // Quantity left for non-VAT products: a qty_max of 5 with VAT stock of 2 plus 1
                // leaves 2.
                decimal amountNonVAT = inputAmountVatProducts == 0 ? amountPromotion.ToDecimal() : amountPromotion.Subtract(inputAmountVatProducts);

                inputNonVatProducts.ForEach(item =>
                {
                    if (amountNonVAT > 0)
                    {
                        // Each non-VAT product takes at most what is left. With 2 left and a stock
                        // of 4, the clone gets stock 2 and the remainder drops to 0, so later
                        // non-VAT items are skipped.
                        decimal amount = item.stock.ToDecimal() > amountNonVAT ? amountNonVAT : item.stock.ToDecimal();
                        var product = item.Clone();
                        product.stock = amount.ToDouble();
                        amountNonVAT = amountNonVAT.Subtract(amount);
                        products.Add(product);
                    }
                });

                // Sum of price_include_vat times stock over the chosen products, used as the
                // denominator of the split.
                decimal allProductPrice = products.Aggregate(0.0.ToDecimal(), (pre, current) =>
                {
                    return current.price_include_vat.Multiply(current.stock).Addition(pre);
                });

                products.ForEach(product =>
                {
                    decimal priceExcludeDiscount = product.price_include_vat.Multiply(product.stock);
                    // Proportional share: lines worth 200 and 50, out of 250, with a discount_max
                    // of 25 receive 20 and 5.
                    decimal promotionDiscount = priceExcludeDiscount.Multiply(discountPromotion).Divide(allProductPrice);
                    product.promotion_discount = promotionDiscount.ToDouble();


                });
                newProductList.AddRange(products);
            });
            return newProductList;
        }



        #endregion Utilities
    }
}
