/*
 * Works out the order's bill: promotion, coupon, point and bill discounts, then service charge,
 * the VAT split, merchant fee, rounding and member points. The results are written into view-model
 * properties. UpdateTotalPaidToPaymentView drives the whole pass. It sums per-row totals with
 * GetTotalPriceIncludeDiscount and rebuilds promotion discounts with GetDiscountPromotionList and
 * findMatchLevel. It caps coupons and returns unused coupon quantity to PromotionList, then clamps
 * the point and bill discounts. It then calls GetNewSubTotalBill for the VAT split.
 * GetNewSubTotalBill reads TotalDiscountBill, DiscountPointValue and DiscountCouponList, so these
 * must be set before it runs. GetNewPoint likewise reads TotalPaid, which must hold the current
 * total first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;
using Prism.Regions;
using solbeto.Model;
using solbeto.Extensions;
using solbeto.Helper;
using Newtonsoft.Json;
using Microsoft.AppCenter.Crashes;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Calculating bill

        /// <summary>
        /// Splits totalPaid into three values, which the caller reads as (newTotal,
        /// newSubTotalBill, newVatValue). The first is the part of the order treated as outside
        /// VAT. The second is the VAT base. The third is the VAT amount. Any exception is caught:
        /// it is logged and reported, and a simpler fallback split is returned instead.
        /// </summary>
        private (decimal, decimal, decimal) GetNewSubTotalBill(decimal serviceCharge, decimal totalPaid)
        {
            try
            {
                // When the shop is not VAT-registered, or avoiding VAT is switched on, no split is
                // made. The whole paid amount comes back as the exclude-VAT value, with zero VAT
                // and zero first item.
                var isRegisterVatSettings = ShopSetting.register_vat && !isEnableAvoidVat;
                if (!isRegisterVatSettings)
                {
                    return (
                        Total: decimal.Zero,
                        TotalExcludeVat: totalPaid,
                        TotalVatValue: decimal.Zero
                        );
                }

                // Only entries whose type is "coupon" add their discount_max to this total. Any
                // other entry type leaves the running sum unchanged.
                decimal TotalPromotionCouponValue = DiscountCouponList.ToList().Aggregate(decimal.Zero,
                    (pre, promotion) => promotion.type.Equals("coupon")
                        ? pre.Addition(promotion.discount_max)
                        : pre
                );

                // This is the pool of bill-level discount: the bill discount, the point discount
                // and the coupons together. The mixed-VAT branch below shares this pool out across
                // order rows in proportion to each row's price.
                decimal totalDiscount = TotalDiscountBill
                    .Addition(DiscountPointValue)
                    .Addition(TotalPromotionCouponValue);

                // These count order rows, not unit quantities. A row with stock 5 adds one to
                // whichever counter matches its exclude_vat flag.
                int stockExcludeVat = 0;
                int stockIncludeVat = 0;

                OrderProductList.ToList().ForEach(product =>
                {
                    if (product.exclude_vat)
                    {
                        stockExcludeVat++;
                        return;
                    }
                    stockIncludeVat++;
                });

                decimal totalProductIncludeVatBeforePromotion = 0;
                decimal newSubTotalBill = decimal.Zero;
                decimal totalExcludeVat = decimal.Zero;
                double vatRate = GetVatRate();
                decimal vatMultiplier = vatRate.Addition(1d);

                // Every row is flagged exclude_vat and there is no service charge. The whole paid
                // amount is treated as outside VAT, so the VAT base computed below comes to zero.
                if(stockExcludeVat > 0 && stockIncludeVat == 0 && serviceCharge == decimal.Zero)
                {
                    totalProductIncludeVatBeforePromotion = totalPaid;
                }
                else if (stockIncludeVat > 0 && stockExcludeVat == 0)
                {
                    // Every row is VAT-able, so totalProductIncludeVatBeforePromotion stays zero
                    // and all of totalPaid becomes the VAT base below. newSubTotalBill is set
                    // again after this if/else chain in every case.
                    newSubTotalBill = totalPaid;
                }
                else
                {
                    // Mixed rows, or exclude-only rows with a service charge. Each row's share of
                    // the discounts must be worked out before the exclude_vat rows can be summed.
                    var promotionProducts = GetProductsIncludeDiscountPromotion();

                    var noneVatProducts = OrderProductList.ToList().Select(product =>
                    {
                        // Rows are matched to discounted-promotion products by _id. A matched row
                        // is changed through the object returned by ObjectCopier.Clone rather than
                        // through product itself. Unmatched rows are returned as they are.
                        int promotionIndex = promotionProducts.FindIndex(item => item._id.Equals(product._id));

                        if (promotionIndex > -1)
                        {
                            double promotionDiscount = promotionProducts[promotionIndex].promotion_discount;
                            var productPrice = ShopHelper.Instance.GetProductPrice(product, SelectedMember, OrderProductList.ToList(),
                                 SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue, RelationPriceParentDict, RelationPriceDict);

                            // Per-product VAT is turned off for tax-exclusive shops with
                            // vat_layout 2, because that layout adds VAT on the bill total. In
                            // every other case the flag equals isTaxExclusive. The same rule is
                            // repeated in GetDiscountBillValue and UpdateTotalPaidToPaymentView.
                            var isVatLayoutExclusiveForProduct =
                                (isTaxExclusive &&
                                ShopSetting.vat_layout == 2)
                                ? false : isTaxExclusive;

                            decimal totalPriceExcludeDiscount = ShopHelper.Instance.GetProductTotalPaid(productPrice, product,
                                SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue,
                                ShopSetting, isVatLayoutExclusiveForProduct).Item1;

                            // Example: a row total of 300 with a promotion share of 50 gives 250.
                            // The 50 is also added to the row's existing promotion_discount.
                            decimal totalPriceIncludeDiscount = totalPriceExcludeDiscount.Subtract(promotionDiscount);
                            decimal promotionValue = product.promotion_discount.Addition(promotionDiscount);
                            Product newOrder = ObjectCopier.Clone(product);
                            newOrder.total_price_include_discount = totalPriceIncludeDiscount.ToDouble();
                            newOrder.promotion_discount = promotionValue.ToDouble();

                            return newOrder;
                        }

                        return product;

                    }).ToList();


                    // This sum is the denominator for the proportional discount share. It uses
                    // prices already reduced by promotions.
                    decimal globalTotalPriceBeforeDiscount = noneVatProducts.Aggregate(decimal.Zero, (sum, p) => sum.Addition(p.total_price_include_discount));

                    var includeVatProducts = noneVatProducts
                    .Aggregate(decimal.Zero, (pre, product) => {
                        double totalPriceProductBeforeDiscount = product.total_price_include_discount;
                        bool isProductExcludeVat = product.exclude_vat;

                        // Example: totalDiscount 100, a row worth 250, global total 1000. The
                        // share is 100 × 250 / 1000 = 25, leaving 225. A zero global total gives a
                        // zero share instead of dividing by zero.
                        decimal productDiscountShared = globalTotalPriceBeforeDiscount > decimal.Zero
                            ? totalDiscount.Multiply(totalPriceProductBeforeDiscount).Divide(globalTotalPriceBeforeDiscount)
                            : decimal.Zero;

                        decimal totalPriceProductAfterDiscount = totalPriceProductBeforeDiscount.Subtract(productDiscountShared);

                        // Only rows flagged exclude_vat add to this sum. Other rows still take
                        // their discount share but contribute nothing here.
                        if (isProductExcludeVat)
                        {
                            pre = pre.Addition(totalPriceProductAfterDiscount);
                        }

                        return pre;
                    });

                    totalProductIncludeVatBeforePromotion = includeVatProducts;
                }

                decimal newVatValue = decimal.Zero;
                var digit = ShopCurrency.decimal_places;

                var isVatLayoutExclusive = ShopSetting.vat_layout == 2;

                // Tax-exclusive with vat_layout 2 puts VAT on top of the base. Example: a base of
                // 1000 at a rate of 0.07 gives 70. The result is rounded to the currency's decimal
                // places, with midpoints rounded away from zero.
                if (isTaxExclusive && isVatLayoutExclusive)
                {
                    newSubTotalBill = totalPaid.Subtract(totalProductIncludeVatBeforePromotion);
                    totalExcludeVat = newSubTotalBill;
                    newVatValue = Math.Round(newSubTotalBill.Multiply(GetVatRate()), digit, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // Otherwise prices already include VAT. The base is the VAT-able part divided
                    // by (1 + rate): for example, 1070 at 0.07 gives 1000. The VAT amount itself
                    // comes from ShopHelper.GetVatForReceipt.
                    newSubTotalBill = totalPaid.Subtract(totalProductIncludeVatBeforePromotion);
                    totalExcludeVat = newSubTotalBill.Divide(vatMultiplier);
                    newVatValue = ShopHelper.Instance.GetVatForReceipt(totalProductIncludeVatBeforePromotion.ToDouble(), totalExcludeVat.ToDouble(), totalPaid.ToDouble(), digit).ToDecimal();
                }

                return (
                    Total: totalProductIncludeVatBeforePromotion,
                    TotalExcludeVat: totalExcludeVat,
                    TotalVatValue: newVatValue
                );

            }
            catch (Exception ex)
            {
                // Before falling back, the error is logged and reported to App Center with the
                // serialized order rows and shop settings attached. An alert dialog then shows the
                // exception message.
                _logError.Error(ex, ex.Message);
                var attachments = new[] {
                    ErrorAttachmentLog.AttachmentWithText(JsonConvert.SerializeObject(OrderProductList), "OrderProductList.txt"),
                    ErrorAttachmentLog.AttachmentWithText(JsonConvert.SerializeObject(ShopSetting), "ShopSetting.txt"),
                };
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, null, attachments);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);

                // The fallback checks only register_vat. It treats all of totalPaid as
                // VAT-inclusive: 1070 at 0.07 gives 1000 ex-VAT and 70 VAT. The first item is
                // zero.
                if (ShopSetting.register_vat)
                {
                    double vatRate = GetVatRate();

                    decimal vatMultiplier = vatRate.Addition(1d);
                    decimal totalIncludeDiscountWithoutVat = totalPaid.Divide(vatMultiplier);
                    decimal totalIncludeVat = totalPaid.Subtract(totalIncludeDiscountWithoutVat);

                    return (
                        Total: decimal.Zero,
                        TotalExcludeVat: totalIncludeDiscountWithoutVat,
                        TotalVatValue: totalIncludeVat
                    );
                }

                return (
                    Total: decimal.Zero,
                    TotalExcludeVat: totalPaid,
                    TotalVatValue: decimal.Zero
                    );
            }
        }

        /// <summary>
        /// Returns the bill discount in currency. A DiscountBillType of 2 reads DiscountBillValue
        /// as a percentage of the base: 10 on a base of 500 gives 50. Any other type uses
        /// DiscountBillValue as an amount. The base is the given value, or the recomputed order
        /// total when null. The result then passes through AdjustBillDiscountRounding.
        /// </summary>
        private decimal GetDiscountBillValue(decimal? totalPriceIncludeDiscountAll = null)
        {
            bool isCalculateVatPerUnit = (isTaxExclusive && ShopSetting.vat_layout == 2) ? false : isTaxExclusive;
            decimal totalPriceIncludeDiscount = totalPriceIncludeDiscountAll != null
                ? totalPriceIncludeDiscountAll.Value
                : GetTotalPriceIncludeDiscount(isCalculateVatPerUnit);

            decimal billDiscountValue = DiscountBillValue;

            if (DiscountBillType == 2)
            {
                decimal discountRate = DiscountBillValue.Divide(100d);
                decimal convertDiscountBillValue = totalPriceIncludeDiscount.Multiply(discountRate);
                billDiscountValue = convertDiscountBillValue;
            }

            return Utility.Instance.AdjustBillDiscountRounding(billDiscountValue, totalPriceIncludeDiscount,
                SolveNorettings.RoundingRule);
        }

        /// <summary>
        /// Thin wrapper that fills in the shop's rounding settings and keeps only Item1 of
        /// ShopHelper's result.
        /// </summary>
        private decimal GetProductTotalPaid(decimal price, Product product, bool isCalculateVatPerUnit)
        {
            decimal totalPrice = ShopHelper.Instance.GetProductTotalPaid(price, product, SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue,
                ShopSetting, isCalculateVatPerUnit).Item1;
            return totalPrice;
        }

        /// <summary>
        /// Depends on DiscountPromotionValue already holding this pass's promotion and
        /// capped-coupon total, since it is subtracted from the order sum.
        /// </summary>
        private decimal GetTotalPriceIncludeDiscountForMemberPoint(bool isCalculateVatPerUnit)
        {
            var total = GetTotalPriceIncludeDiscount(isCalculateVatPerUnit);
            return total.Subtract(DiscountPromotionValue);
        }

        /// <summary>
        /// Sums each row's total. Each row's price is worked out against the selected member, the
        /// whole order list and the relation-price dictionaries. Because of this, a row's price can
        /// depend on the other rows in the order.
        /// </summary>
        private decimal GetTotalPriceIncludeDiscount(bool isCalculateVatPerUnit)
        {
            return OrderProductList.Aggregate(decimal.Zero, (sum, order) =>
            {
                var orderPrice = ShopHelper.Instance.GetProductPrice(order, SelectedMember, OrderProductList.ToList(),
                    SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue, RelationPriceParentDict, RelationPriceDict);
                var totalPriceIncludeDiscount = GetProductTotalPaid(orderPrice, order, isCalculateVatPerUnit);

                return sum.Addition(totalPriceIncludeDiscount);
            });

        }

        /// <summary>
        /// Hands the single row to ShopHelper, together with the full order context and pricing
        /// settings, so its totals can be updated.
        /// </summary>
        private void UpdateTotalPaidToOrderView(Product product, bool isDefaultOriginalPrice = true)
        {
            ShopHelper.Instance.HandleUpdateOrder(product, OrderProductList.ToList(), SelectedMember,
                SolveNorettings, ShopSetting, isTaxExclusive, RelationPriceParentDict, RelationPriceDict, isDefaultOriginalPrice);
        }

        /// <summary>
        /// Same as UpdateTotalPaidToOrderView, but for every row in the order at once.
        /// </summary>
        private void UpdateTotalPaidAllToOrderView(bool isDefaultOriginalPrice = true)
        {
            ShopHelper.Instance.HandleUpdateOrderList(OrderProductList.ToList(), SelectedMember, SolveNorettings,
                ShopSetting, isTaxExclusive, RelationPriceParentDict, RelationPriceDict, isDefaultOriginalPrice);
        }

        /// <summary>
        /// Recomputes every payment-view total in a fixed order, with each step narrowing the
        /// amount the next one sees. The order is: promotions and coupons, points, bill discount,
        /// service charge, VAT, member points, merchant fee, rounding, and finally the display
        /// values.
        /// </summary>
        private void UpdateTotalPaidToPaymentView()
        {
            var isCalculateVatPerUnit =
                (isTaxExclusive &&
                ShopSetting.vat_layout == 2)
                ? false : isTaxExclusive;

            decimal totalOrders = GetTotalPriceIncludeDiscount(isCalculateVatPerUnit);

            // Promotions are rebuilt from the current order rows on every pass, so a promotion
            // whose conditions no longer hold drops out.
            DiscountPromotionList = GetDiscountPromotionList();
            decimal totalPromotionDiscountPrice = GetTotalDiscountPromotion();

            // The list reference is kept before capping so RestoreBalanceForCappedCoupons can tell
            // whether the helper returned a new list.
            var beforeCappedCoupons = DiscountCouponList;
            var (discountCouponList, cappedDiscount) = ShopHelper.Instance.CapCouponDiscountToSalePrice(DiscountCouponList, totalOrders, totalPromotionDiscountPrice, PromotionList);
            DiscountCouponList = discountCouponList;
            RestoreBalanceForCappedCoupons(beforeCappedCoupons, DiscountCouponList);
            // From here on, DiscountPromotionValue includes the capped coupon discount as well as
            // the promotions.
            DiscountPromotionValue = totalPromotionDiscountPrice.Addition(cappedDiscount);
            decimal totalDiscountPrice = DiscountPromotionValue;

            //count discount point
            decimal totalPriceForPoint = Math.Max(decimal.Zero, totalOrders.Subtract(totalDiscountPrice));
            // The point discount may not exceed what remains after promotions. Example: orders
            // 500, promotions 450, points worth 80. ExchangePointToDiscount is then called with
            // 50.
            if (DiscountPointValue > totalPriceForPoint)
            {
                ExchangePointToDiscount(totalPriceForPoint);
            }

            decimal totalPriceIncludeDiscount = totalOrders.Subtract(totalDiscountPrice).Subtract(DiscountPointValue);

            // The bill discount is worked out on the amount left after promotions and points. A
            // percentage discount therefore applies to that reduced figure.
            var newTotalDiscountBill = GetDiscountBillValue(totalPriceIncludeDiscount);

            TotalDiscountBill = newTotalDiscountBill;
            DiscountBillPercentValue = DiscountBillType == 2 ? newTotalDiscountBill : decimal.Zero;

            TotalIncludeDiscount = totalPriceIncludeDiscount.Subtract(newTotalDiscountBill);

            // When the bill discount overshoots the remainder, the overshoot is removed from both
            // discount values, each floored at zero. Example with an amount discount: remainder
            // 40, discount 50. That gives -10, so both values become 40 and the total becomes 0.
            if (TotalIncludeDiscount < decimal.Zero)
            {
                DiscountBillValue = Math.Max(decimal.Zero, DiscountBillValue.Addition(TotalIncludeDiscount));
                TotalDiscountBill = Math.Max(decimal.Zero, newTotalDiscountBill.Addition(TotalIncludeDiscount));
                TotalIncludeDiscount = decimal.Zero;
                DiscountAll = DiscountBillValue.Addition(DiscountPromotionValue).Addition(DiscountPointValue);
            }
            else
            {
                DiscountAll = newTotalDiscountBill.Addition(DiscountPromotionValue).Addition(DiscountPointValue);
            }

            // A service charge applies only when restaurant mode is enabled, ModeType is
            // "Restaurant" and isUseServiceCharge is set. Example: 1000 at a rate of 10 gives a
            // charge of 100 and a TotalIncludeDiscount of 1100. Total stays 1000.
            if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant") && isUseServiceCharge)
            {
                BeforeServiceCharge = TotalIncludeDiscount;
                ServiceChargeRate = SolveNorettings.ServiceChargeRate;
                decimal serviceChargeRate = SolveNorettings.ServiceChargeRate.Divide(100d);
                ServiceChargeValue = TotalIncludeDiscount.Multiply(serviceChargeRate);
                TotalIncludeDiscount = BeforeServiceCharge.Addition(ServiceChargeValue);

                Total = BeforeServiceCharge;
                TotalPriceExcludeDiscount = BeforeServiceCharge + DiscountAll;
            }
            else
            {
                // Without a service charge, Total equals TotalIncludeDiscount, and the
                // pre-discount total is rebuilt by adding back DiscountAll.
                ServiceChargeValue = decimal.Zero;
                Total = TotalIncludeDiscount;
                TotalPriceExcludeDiscount = TotalIncludeDiscount + DiscountAll;
            }

            (decimal newTotal, decimal newSubTotalBill, decimal newVatValue) = GetNewSubTotalBill(ServiceChargeValue, TotalIncludeDiscount);

            // VAT from GetNewSubTotalBill is added on top only for tax-exclusive layout 2. In the
            // other case TotalIncludeDiscount is already the amount to pay.
            if (isTaxExclusive && ShopSetting.vat_layout == 2)
            {
                TotalPaid = TotalIncludeDiscount.Addition(newVatValue);
            }
            else
            {
                TotalPaid = TotalIncludeDiscount;
            }

            // Member points are worked out here, from TotalPaid before any merchant fee or
            // rounding is added.
            CalculateMemberPoint();

            decimal merchantFeeAmount = decimal.Zero;
            // A fee is charged only when merchant fees exist and both the selected fee type and
            // value are positive. The fee is worked out on TotalPaid including VAT and then added
            // to it.
            if (HasMerchantFees && SelectedMerchantFeeType > 0 && SelectedMerchantFeeValue > 0)
            {
                var decimalPlaces = Utility.Instance.ShopCurrency.decimal_places;
                merchantFeeAmount = ShopHelper.Instance.CalculateMerchantFee(TotalPaid, SelectedMerchantFeeType, SelectedMerchantFeeValue, decimalPlaces);
                TotalPaid = TotalPaid.Addition(merchantFeeAmount);
            }

            // Rounding is applied to produce newRoundingAmount for the subtotal and VAT figures.
            // For example, if the rule turns 99.98 into 100.00, newRoundingAmount is 0.02.
            var beforeRounding = TotalPaid;
            TotalPaid = Utility.Instance.AdjustRoundingNumber(TotalPaid, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
            var newRoundingAmount = TotalPaid.Subtract(beforeRounding);

            var (newSubTotal, newSubTotalExcludeVat) = ShopHelper.Instance.CalculationSubTotal(ShopSetting, newSubTotalBill, newTotal, newRoundingAmount, TotalPaid, merchantFeeAmount);

            var digit = Utility.Instance.ShopCurrency.decimal_places;
            // Receipt VAT is recomputed from the new subtotals and the rounded TotalPaid, so it
            // may differ from newVatValue.
            VatValue = ShopHelper.Instance.GetVatForReceipt(newSubTotalExcludeVat.ToDouble(), newSubTotal.ToDouble(), TotalPaid.ToDouble(), digit).ToDecimal();


            SubTotal = newSubTotal;
            SubTotalExcludeVat = newSubTotalExcludeVat;

            var merchantFeeAmountExcludeVat = ShopHelper.Instance.CalculateMerchantFeeExcludeVat(
                ShopSetting, isTaxExclusive, TotalIncludeDiscount,
                newSubTotal, newSubTotalExcludeVat, newRoundingAmount, merchantFeeAmount, digit);

            MerchantFeeAmountExcludeVat = merchantFeeAmountExcludeVat;
            MerchantFeeAmount = merchantFeeAmount;
            // The ex-VAT fee is displayed when it is non-zero; otherwise the full fee amount is
            // displayed.
            var merchantFeeAmountForDisplay = merchantFeeAmountExcludeVat != decimal.Zero ? merchantFeeAmountExcludeVat : merchantFeeAmount;
            MerchantFeeDisplay = Utility.Instance.DisplayCurrencyType(merchantFeeAmountForDisplay.ToDouble(), solbeto.Model.Enum.DisplayCurrencyType.symbol);
            var totalIncludeDiscountAndFee = TotalIncludeDiscount.Addition(merchantFeeAmountExcludeVat);
            var roundingAmountExcludeVat = ShopHelper.Instance.CalculateRoundingExcludeVat(
            ShopSetting, isTaxExclusive, totalIncludeDiscountAndFee,
            newSubTotal, newSubTotalExcludeVat, digit);
            RoundingAmountExcludeVat = roundingAmountExcludeVat.ToDouble();
            // The display follows the fee rule: the ex-VAT rounding amount when non-zero,
            // otherwise the raw rounding difference.
            RoundingAmountDisplay = roundingAmountExcludeVat != decimal.Zero ? roundingAmountExcludeVat.ToDouble() : newRoundingAmount.ToDouble();
            RoundingAmount = newRoundingAmount.ToDouble();

            // TotalPaid goes back to its unrounded value. The rounding difference is kept
            // separately in RoundingAmount.
            TotalPaid = beforeRounding;

            SetDataDiscountExtraList();

            // This combines promotion, capped coupon and point discounts. The bill discount is not
            // included.
            DiscountExtraValue = DiscountPromotionValue.Addition(DiscountPointValue);

            // Sums stock across rows, giving the order's total unit quantity rather than its row
            // count.
            SelectedOrderTotalStock = OrderProductList.Aggregate(decimal.Zero, (sum, order) =>
                    sum.Addition(order.stock)).ToDouble();

            // Customer-display data is published only while the order has at least one row.
            if (OrderProductList.Count > 0)
            {
                //set data for customer display
                PublishSOLVENORhowOrderActivity();
            }

            // Signals a change to BaseProductList at the end of every recalculation.
            RaisePropertyChanged(nameof(BaseProductList));
        }

        /// <summary>
        /// Without a selected member, NewPointValue and the point texts are left as they were.
        /// </summary>
        private void CalculateMemberPoint()
        {
            if (SelectedMember != null)
            {
                NewPointValue = GetNewPoint().ToDouble();
                SetMemberPointTexts();
            }
        }

        /// <summary>
        /// Adds up discount_max over DiscountPromotionList. An empty list gives zero.
        /// </summary>
        private decimal GetTotalDiscountPromotion()
        {
            return DiscountPromotionList.Aggregate(decimal.Zero, (sum, current) =>
            {
                return sum.Addition(current.discount_max);
            });
        }

        /// <summary>
        /// Adds up discount_max over DiscountCouponList, whatever each entry's type.
        /// </summary>
        private decimal GetTotalDiscountCoupon()
        {
            return DiscountCouponList.Aggregate(decimal.Zero, (sum, current) =>
            {
                return sum.Addition(current.discount_max);
            });
        }

        /// <summary>
        /// When coupon discounts are capped by ShopHelper.CapCouponDiscountToSalePrice,
        /// the unused quantity is returned to the promotion's limited_balance.
        /// </summary>
        private void RestoreBalanceForCappedCoupons(List<DiscountExtra> before, List<DiscountExtra> after)
        {
            // Uses reference equality, so an equal but separate list still goes through the
            // per-coupon comparison below.
            if (before == after)
            {
                // Same list instance, nothing was capped.
                return;
            }
            before.ForEach(coupon =>
            {
                // A coupon absent from the capped list returns its whole qty. Otherwise the
                // difference is returned: 3 before and 1 after gives 2. Zero or negative
                // differences are skipped.
                var usedCoupon = after.FirstOrDefault(c => c._id.Equals(coupon._id));
                var unusedQty = usedCoupon == null
                    ? coupon.qty
                    : coupon.qty.Subtract(usedCoupon.qty).ToDouble();
                if (unusedQty <= 0)
                {
                    return;
                }

                // The coupon id is mapped to its promotion id. Coupons with no mapping, or whose
                // promotion is not in PromotionList, restore nothing.
                if (!PromotionCouponDicts.TryGetValue(coupon._id, out var promotionId))
                {
                    return;
                }

                int promotionIndex = PromotionList.FindIndex(promotion => promotion._id.Equals(promotionId));
                if (promotionIndex > -1)
                {
                    PromotionList[promotionIndex].limited_balance =
                        PromotionList[promotionIndex].limited_balance.Addition(unusedQty).ToDouble();
                }
            });
        }

        /// <summary>
        /// Recursively finds the highest discount for qty by combining levels. Each level that fits
        /// is used as many times as qty allows, and the remainder is searched again over all
        /// levels. Example with levels (3 → 50) and (2 → 30) and qty 5: 50 + 30 = 80 beats 2 × 30 =
        /// 60. If no level fits, the accumulated values come back unchanged.
        /// </summary>
        private (decimal, decimal) findMatchLevel(decimal qty, List<PromotionDiscount> promotionLevels, decimal accDiscount, decimal promotionQty)
        {
            decimal bestDiscount = accDiscount;
            decimal bestQty = promotionQty;
            promotionLevels.ForEach(level =>
                {
                    if (qty >= level.qty.ToDecimal())
                    {
                        decimal countableQty = Math.Floor(qty.Divide(level.qty));
                        decimal levelDiscount = level.discount.Multiply(countableQty).Addition(accDiscount);
                        decimal levelQty = level.qty.Multiply(countableQty).Addition(promotionQty);
                        decimal remainQty = qty.Modulus(level.qty);
                        if (remainQty != 0)
                        {
                            (levelDiscount, levelQty) = findMatchLevel(remainQty, promotionLevels, levelDiscount, levelQty);
                        }
                        if (levelDiscount > bestDiscount)
                        {
                            bestDiscount = levelDiscount;
                            bestQty = levelQty;
                        }
                    }
                });
            return (bestDiscount, bestQty);
        }

        /// <summary>
        /// Each active promotion within its date range has its quantity summed from matching order
        /// rows and is then checked level by level. The highest discount is kept. Only promotions
        /// that give a positive discount are returned.
        /// </summary>
        private List<DiscountExtra> GetDiscountPromotionList()
        {
            var discountExtraList = new List<DiscountExtra>();

            PromotionList.ForEach(promotion =>
            {
                if (promotion.status.Equals("active") && ShopHelper.Instance.isInActivePromotionDuration(promotion))
                {
                    decimal promotionalProductsQty = 0;
                    DiscountExtra aPromotion = new DiscountExtra()
                    {
                        _id = promotion._id,
                        title = promotion.title,
                        start_date = promotion.start_date,
                        end_date = promotion.end_date,
                        inputProducts = new List<Product>()
                    };

                    //Sum the qty of products in the OrderProductList that are relate to the promotion
                    OrderProductList.ToList().ForEach(item =>
                    {
                        if (promotion.inputProducts != null)
                        {
                            promotion.inputProducts.ToList().ForEach(pInPromotion =>
                            {
                                // Rows match promotion inputs by trimmed code. Each matching pair
                                // adds a clone of the row and adds the row's stock to the
                                // promotion quantity.
                                if (item.code.Trim().Equals(pInPromotion.code.Trim()))
                                {
                                    aPromotion.inputProducts.Add(ObjectCopier.Clone(item));
                                    promotionalProductsQty = promotionalProductsQty.Addition(item.stock);
                                }
                            });
                        }
                    });

                    // if condition is sum of promotionalProductsQty - sum of condition input product
                    // then get discount high value if condition are matched
                    if (promotion.outputDiscounts != null)
                    {
                        promotion.outputDiscounts.ToList().ForEach(level =>
                        {
                            if (promotionalProductsQty >= level.qty.ToDecimal())
                            {
                                // Hit when a level's qty is 0. It throws an exception whose
                                // message names the promotion title.
                                if (level.qty == 0)
                                {
                                    throw new Exception($"โปรโมชั่น {promotion.title} กรุณาระบุจำนวนสินค้าขั้นต่ำ 1 ชิ้นขึ้นไป");
                                }
                                // if condition are matched then a promotion will sum of qty outputDiscounts are matched.
                                decimal countableQty = Math.Floor(promotionalProductsQty.Divide(level.qty));
                                decimal discount = level.discount.Multiply(countableQty);
                                decimal qtyOutputAvaliable = level.qty.Multiply(countableQty);

                                decimal remainQty = promotionalProductsQty.Modulus(level.qty);
                                if (remainQty != 0)
                                {
                                    var (accDiscount, accOutputPromotionQty) = findMatchLevel(remainQty, promotion.outputDiscounts.ToList(), 0, 0);
                                    discount = discount.Addition(accDiscount);
                                    qtyOutputAvaliable = qtyOutputAvaliable.Addition(accOutputPromotionQty);
                                }

                                // A level replaces the current best only when its total discount
                                // is strictly higher. qty_max records how many units that discount
                                // uses, and qty is set to 1.
                                if (discount > aPromotion.discount_max.ToDecimal())
                                {
                                    aPromotion.qty_max = qtyOutputAvaliable.ToDouble();
                                    aPromotion.discount_max = discount.ToDouble();
                                    aPromotion.qty = 1;
                                }
                            }
                        });
                    }

                    // don't add to list when discount is zero
                    if (aPromotion.discount_max > 0)
                    {
                        discountExtraList.Add(aPromotion);
                    }
                }
            });
            return discountExtraList;
        }

        /// <summary>
        /// Turns TotalPaid into member points. The result is zero with no member selected, with
        /// points disabled, or with no tier reached.
        /// </summary>
        private decimal GetNewPoint()
        {
            if (SelectedMember == null)
            {
                return decimal.Zero;
            }

            if (!ShopSetting.member_point_status)
            {
                return decimal.Zero;
            }

            double perPriceValue = 0;
            double perPointValue = 0;
            double newTotalPaid = TotalPaid.ToDouble();

            string type = ShopSetting.member_point_type;
            string customLevelPrice = "level_price_point";

            if (type == customLevelPrice)
            {
                if (ShopSetting.level_price_point.Count == 0)
                {
                    return decimal.Zero;
                }
                else
                {
                    // Sorting by price_per_level descending makes FirstOrDefault pick the highest
                    // tier that TotalPaid reaches. Example: tiers 100 and 500 with TotalPaid 250
                    // pick the 100 tier.
                    var levelPricePoints = ObjectCopier.Clone(ShopSetting.level_price_point)
                    .OrderByDescending(item => item.price_per_level).ToList();

                    var levelPricePoint = levelPricePoints.FirstOrDefault(item => item.price_per_level <= newTotalPaid);

                    if (levelPricePoint == null)
                    {
                        return decimal.Zero;
                    }

                    perPriceValue = levelPricePoint.price_per_level;
                    perPointValue = levelPricePoint.point_per_level;
                }
            }
            else
            {
                // Settings of zero or less fall back to 1, which also keeps the divisor below from
                // being zero.
                perPriceValue = ShopSetting.get_price_per_point > 0 ? ShopSetting.get_price_per_point : 1;
                perPointValue = ShopSetting.member_point_per_price > 0 ? ShopSetting.member_point_per_price : 1;
            }

            // Only whole price steps earn points. Example: TotalPaid 250, 100 per step and 2
            // points per step gives floor(2.5) × 2 = 4.
            return Math.Floor(newTotalPaid.Divide(perPriceValue)).Multiply(perPointValue);
        }
        #endregion
    }
}
