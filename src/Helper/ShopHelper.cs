/*
 * Computes the money side of a sale: each order line's unit price (member price level, wholesale
 * tier, relation price or default), its discount, VAT and rounding, and then a whole-bill summary
 * with promotions, coupons, member points, bill discount, service charge, merchant fee and VAT
 * split. GetSummaryReceipt is the central path: it prices every line, finds promotion discounts,
 * caps coupons, clamps points and the bill discount, and hands the totals to GetNewSubTotalBill
 * and the rounding and fee helpers before packing a SummaryReceipt, which GetNewPauseSale copies
 * onto a paused sale. Pricing methods write prices and status flags back onto the Product objects
 * they receive, so later steps read what earlier steps stored. Other helpers build category trees,
 * diff paused orders for client devices, look products up by code, serial or SKU barcode, and size
 * receipt layouts per printer. Callers share one instance through a lazily created singleton.
 */
using Newtonsoft.Json;
using solbeto.Extensions;
using solbeto.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Weakly;

namespace solbeto.Helper
{
    /// <summary>
    /// Sealed, with a private constructor, so the only instance is the one held by lazy and reached
    /// through Instance.
    /// </summary>
    public sealed class ShopHelper
    {
        /// <summary>
        /// The Lazy wrapper runs the factory on the first read of Instance; with the default
        /// constructor only one thread runs it, so every caller gets the same object.
        /// </summary>
        private static readonly Lazy<ShopHelper> lazy =
            new Lazy<ShopHelper>(() => new ShopHelper());

        public static ShopHelper Instance { get { return lazy.Value; } }
        private List<string> dayOfWeeks = new List<string> { "mon", "tue", "wed", "thu", "fri", "sat", "sun" };

        private ShopHelper()
        {

        }

        public List<ReceiptTemplate> PauseSaleTemplates { get; set; }

        /// <summary>
        /// True only when a member is actually chosen (non-blank _id) and the member's credit flag
        /// is set; a null member gives false instead of throwing.
        /// </summary>
        public bool isCreditStatus(Member member)
        {
            return member != null &&
                !string.IsNullOrWhiteSpace(member._id) &&
                member.member_credit_status;
        }

        /// <summary>
        /// VAT registration counts only together with a tax id; register_vat set with a blank
        /// tax_id gives false.
        /// </summary>
        public bool hasRegisterVat(Shop shop)
        {
            return shop != null &&
                shop.register_vat &&
                !string.IsNullOrWhiteSpace(shop.tax_id);
        }

        public bool hasCashRegister(CashRegister cashRegister)
        {
            // A cash register with a blank pos_id counts the same as no register.
            return cashRegister != null && !string.IsNullOrWhiteSpace(cashRegister.pos_id);
        }
        /// <summary>
        /// Pricing uses this to decide whether special_price (member sale) or price (walk-in sale)
        /// is the active field; a Member object whose _id is blank counts as no member.
        /// </summary>
        public bool hasMemberSelected(Member member)
        {
            return member != null && !string.IsNullOrWhiteSpace(member._id);
        }

        public string GetFullNameMember(Member member)
        {
            // A null member prints as "-"; otherwise first and last name are joined with one
            // space.
            return member != null ? member.firstname + " " + member.lastname : "-";
        }

        public string GetMemberNameOnReceipt(Member member, bool isAbbreviate)
        {
            // The abbreviated form applies only when a member exists and isAbbreviate is set;
            // otherwise the full name is used, which also covers the null case with "-".
            if (member == null || !isAbbreviate) return GetFullNameMember(member);
            return MemberNameMask.Abbreviate(member.firstname, member.lastname);
        }

        public int GetCreditNumberMember(Member member)
        {
            return member != null ? member.member_credit : 0;
        }

        public string GetFullNameStaff(Staff staff)
        {
            // The last name goes through ValueOrDefault here, while the receipt variant below
            // concatenates it directly.
            return staff != null ? staff.firstname + " " + staff.lastname.ValueOrDefault() : "-";
        }

        public string GetFullNameStaffOnReceipt(Staff staff)
        {
            // A non-blank name_on_receipt replaces first and last name entirely; a null staff
            // prints "-".
            return staff != null ? string.IsNullOrWhiteSpace(staff.name_on_receipt) ? staff.firstname + " " + staff.lastname : staff.name_on_receipt : "-";
        }

        public string GetProductFullName(Product product)
        {
            // Any exception while building the name is swallowed, and the method then returns an
            // empty string, the same as for a null product.
            try
            {
                if (product != null)
                {
                    string productName = Utility.Instance.ProductNameFromSelectedLanguage(product.name);
                    // Only one suffix is ever added: toppings win first, then SKU options, then
                    // serial numbers; the first case that applies returns.
                    if (product.enable_topping)
                    {
                        return productName + " (" + product.topping_display + ")";
                    }

                    if (product.attribute_status)
                    {
                        // An attribute product with an empty or null sku_list falls through to the
                        // serial-number check and may end with the bare name.
                        if (product.sku_list?.Count > 0)
                        {
                            // Only the first SKU's options are used, joined with "/"; options Red
                            // and L give "Red/L", so the line reads "Name (Red/L)".
                            string options = product.sku_list[0].options.Aggregate("", (pre, current) =>
                            {
                                return string.IsNullOrWhiteSpace(pre) ? current.name : string.Format("{0}/{1}", pre, current.name);
                            });
                            return productName + " (" + options + ")";
                        }
                    }

                    if (product.status_serial_number)
                    {
                        if (product.serial_numbers?.Count > 0)
                        {
                            // The serial numbers are formatted by Utility and appended in
                            // brackets, the same way as options.
                            string serialNumberName = Utility.Instance.GetSerialNumberName(product.serial_numbers);
                            return productName + " (" + serialNumberName + ")";
                        }
                    }

                    return productName;
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Chooses one price source in priority order: member price level, then wholesale tier,
        /// then relation price, then the product's own default price. Each branch writes the chosen
        /// value back onto the product (special_price for a selected member, price for a walk-in,
        /// some branches both) and sets the matching status flag, so the returned decimal mirrors
        /// what was stored. Calling it twice on the same product is expected; the resets below make
        /// each call start from the same state.
        /// </summary>
        public decimal GetProductPrice(Product product, Member member, List<Product> products, int roundingRule, double roundingRuleValue, Dictionary<string, string> relationPriceParentDict, Dictionary<string, List<RelationPriceProduct>> relationPriceDict)
        {
            // The topping total is added to price-level and relation prices here; wholesale adds
            // it inside GetWholeSalePrice, and the default price is taken from fields that already
            // hold it.
            decimal totalToppingPrice = product.enable_topping ? product.total_topping_price.ToDecimal() : 0;
            // All three candidate prices are looked up before the reset below; none of the lookups
            // read the status flags that are cleared there.
            ProductPriceLevel priceLevel = GetPriceLevel(product, member);
            WholeSalePrice wholesalePrice = GetWholeSalePrice(product, products);
            var (relationPrice, relatedPrice, relatedCost) = GetRelationPrice(product, relationPriceParentDict, relationPriceDict);

            // Reset price status
            product.status_received_price_levels = false;
            product.status_received_wholesale_price = false;
            product.status_received_relation_price = false;
            product.relation_price_from_product = null;
            // Restores the cost captured in cost_before_update, undoing a relation cost written by
            // an earlier call so the relation branch can set it again from scratch.
            product.cost = product.cost_before_update > 0 ? product.cost_before_update : product.cost;

            // Lines whose _id is in the shared joining-buffet dictionary are priced at zero:
            // price, special price, original price, topping total and discount are all cleared, so
            // every later total for the line is zero too.
            bool isJoiningProduct = Utility.Instance.JoiningBuffetProductsDict != null && Utility.Instance.JoiningBuffetProductsDict.ContainsKey(product._id);
            if (isJoiningProduct)
            {
                product.price = 0;
                product.special_price = 0;
                product.price_before_update = 0;
                product.total_topping_price = 0;
                product.cost_discount_price = 0;
                product.discount_status = false;
                product.discount_type = 0;
                return 0;
            }

            if (priceLevel != null)
            {
                // A negative level price means the level sets no price of its own; the product's
                // current price, rounded if enabled, becomes the member price instead.
                if (priceLevel.price < 0)
                {
                    product.special_price = product.enable_rounding ? Utility.Instance.AdjustRoundingNumber(product.price, roundingRule, roundingRuleValue) : product.price;
                }
                else
                {
                    // The level price plus toppings, e.g. level 80 and toppings 15 give 95,
                    // rounded with the order rule when the product enables rounding.
                    double priceLevelWithTopping = priceLevel.price.Addition(totalToppingPrice).ToDouble();
                    product.special_price = product.enable_rounding ? Utility.Instance.AdjustRoundingNumber(priceLevelWithTopping, roundingRule, roundingRuleValue) : priceLevelWithTopping;
                }

                // Clearing the edited and update flags makes a later default-price lookup restore
                // price_before_update rather than keep a manually edited price.
                product.status_received_price_levels = true;
                product.is_update_price_order_lines = false;
                product.status_edited_price = false;
                return product.special_price.ToDecimal();
            }
            else if (wholesalePrice != null)
            {
                // The wholesale price already includes toppings, so only rounding is applied here.
                double wholesalePriceConverted = product.enable_rounding ? Utility.Instance.AdjustRoundingNumber(wholesalePrice.price.ToDouble(), roundingRule, roundingRuleValue) : wholesalePrice.price.ToDouble();
                // With a member the tier goes to special_price and price is left alone; for a
                // walk-in the tier overwrites price itself.
                if (hasMemberSelected(member))
                {
                    product.special_price = wholesalePriceConverted;
                }
                else
                {
                    product.price = wholesalePriceConverted;
                }

                product.status_received_wholesale_price = true;
                product.is_update_price_order_lines = false;
                product.status_edited_price = false;
                return wholesalePriceConverted.ToDecimal();
            }
            else if (relationPrice != null)
            {
                // relatedPrice is already the per-unit price derived from the sibling unit in
                // GetRelationPrice; toppings are added before rounding.
                double relationPriceWithTopping = relatedPrice.Addition(totalToppingPrice).ToDouble();
                double relationPriceConverted = product.enable_rounding ? Utility.Instance.AdjustRoundingNumber(relationPriceWithTopping, roundingRule, roundingRuleValue) : relationPriceWithTopping;

                if (hasMemberSelected(member))
                {
                    product.special_price = relationPriceConverted;
                }
                else
                {
                    product.price = relationPriceConverted;
                }

                // The line's cost is replaced by the sibling's scaled cost; the next call restores
                // it at the start from cost_before_update.
                product.cost = relatedCost.ToDouble();
                product.relation_price_from_product = relationPrice;
                product.status_received_relation_price = true;
                product.is_update_price_order_lines = false;
                product.status_edited_price = false;
                return relationPriceConverted.ToDecimal();
            }
            else
            {
                // Fallback when no special price applies: the default price is rounded and written
                // to both price and special_price so either field reads the same value.
                decimal price = GetDefaultProductPrice(product, member);
                decimal convertedPrice = product.enable_rounding ? Utility.Instance.AdjustRoundingNumber(price, roundingRule, roundingRuleValue) : price;
                product.price = convertedPrice.ToDouble();
                product.special_price = convertedPrice.ToDouble();
                return convertedPrice;
            }
        }

        /// <summary>
        /// Returns the product's price level whose level_id equals the member's price_level, or
        /// null when no member is selected or no level matches; the first match in list order wins.
        /// </summary>
        public ProductPriceLevel GetPriceLevel(Product product, Member member)
        {
            if (!hasMemberSelected(member))
            {
                return null;
            }
            int indexPriceLevel = product.price_levels.ToList().FindIndex(item => item.level_id.Equals(member.price_level));
            if (indexPriceLevel < 0)
            {
                return null;
            }
            return product.price_levels[indexPriceLevel];
        }

        public WholeSalePrice GetWholeSalePrice(Product product, List<Product> products)
        {
            // Wholesale applies only when the product enables it and carries a group; otherwise
            // null sends GetProductPrice to the next source.
            ProductWholesalePriceGroupData wholesaleGroup = product.wholesale_price_group;
            if (!product.status_wholesale_price || wholesaleGroup == null)
            {
                return null;
            }
            IList<string> wholesaleGroupProductIds = wholesaleGroup.product_ids;
            IList<WholeSalePrice> wholeSalePriceList = wholesaleGroup.wholesale_price_list;

            Dictionary<string, decimal> totalProductDict = new Dictionary<string, decimal>();
            // Totals stock per product _id across the whole cart; lines sharing an _id, such as
            // the same product with different toppings, are merged by adding their stock.
            totalProductDict = products.Aggregate(new Dictionary<string, decimal>(), (pre, item) =>
            {
                if (!pre.ContainsKey(item._id))
                {
                    pre.Add(item._id, item.stock.ToDecimal());
                }
                else
                {
                    pre[item._id] = pre[item._id].Addition(item.stock);
                }
                return pre;
            });

            // Adds up the cart quantity of every product id in the group; ids not in the cart
            // count as zero. Example: group A and B, cart A×3 and B×4 gives 7.
            decimal totalProduct = wholesaleGroupProductIds.Aggregate(decimal.Zero, (pre, id) =>
            {
                decimal productCount = totalProductDict.ContainsKey(id) ? totalProductDict[id] : decimal.Zero;
                return pre.Addition(productCount);
            });

            decimal toppingPrice = product.enable_topping ? product.total_topping_price.ToDecimal() : 0;

            // Below the group's minimum order no tier applies, even if some tier's amount is
            // smaller than the cart quantity.
            if (totalProduct < product.wholesale_minimum_order.ToDecimal())
            {
                return null;
            }

            // Tiers are sorted largest amount first so the first tier not above the cart quantity
            // is the highest one reached. Example: tiers 5→90 and 10→80 with quantity 7 select the
            // 5 tier at 90.
            wholeSalePriceList = wholeSalePriceList
                .OrderByDescending(item => item.amount).ToList();

            WholeSalePrice selectedWholesalePrice = wholeSalePriceList
                .Where(item => item.amount.ToDecimal() <= totalProduct)
                .FirstOrDefault();

            if (selectedWholesalePrice == null)
            {
                return null;
            }

            decimal totalPriceWithTopping = selectedWholesalePrice.price.Addition(toppingPrice);
            // A new WholeSalePrice carrying only the tier price plus toppings and status is
            // returned; the group's stored tier list is left as it was.
            return new WholeSalePrice()
            {
                price = totalPriceWithTopping,
                status = true
            };
        }

        /// <summary>
        /// Lets a product borrow the price of a sibling unit under the same parent, scaled by
        /// ratio. The product's own ratio times its stock gives an equivalent amount; among
        /// siblings whose ratio is not above that amount, the closest supplies price and cost
        /// divided by (sibling ratio / own ratio). Returns (null, 0, 0) when relation pricing is
        /// off, a lookup fails, nothing qualifies, or the closest sibling has the product's own
        /// ratio.
        /// </summary>
        public (RelationPriceProduct, decimal, decimal) GetRelationPrice(Product product, Dictionary<string, string> relationPriceParentDict, Dictionary<string, List<RelationPriceProduct>> relationPriceDict)
        {
            // Empty dictionaries mean no relation data was loaded, so every product takes the
            // normal price path.
            if (product.enable_relation_price == false ||
                !relationPriceParentDict.Any() ||
                !relationPriceDict.Any())
            {
                return (null, decimal.Zero, decimal.Zero);
            }

            if (!relationPriceParentDict.ContainsKey(product._id))
            {
                return (null, decimal.Zero, decimal.Zero);
            }

            // relationPriceParentDict maps a product id to its parent id; relationPriceDict maps
            // the parent id to all sibling units with their ratio, price and cost.
            string parentProductId = relationPriceParentDict[product._id];
            if (!relationPriceDict.ContainsKey(parentProductId))
            {
                return (null, decimal.Zero, decimal.Zero);
            }

            List<RelationPriceProduct> relationPriceProductList = relationPriceDict[parentProductId];
            if (relationPriceProductList == null)
            {
                return (null, decimal.Zero, decimal.Zero);
            }

            RelationPriceProduct relationPriceProductDetail = relationPriceProductList.Find(item => item._id.Equals(product._id));
            // A product missing from its parent's list is treated as ratio 1.
            double ratio = relationPriceProductDetail != null ? relationPriceProductDetail.ratio : 1;
            // Example: own ratio 1, stock 12, siblings ratio 1 at 10 and ratio 12 at 100:
            // totalAmount is 12 and both siblings qualify.
            double totalAmount = ratio * product.stock;
            List<RelationPriceProduct> relationPriceProductsValid = relationPriceProductList
                .Where(item => item.ratio <= totalAmount)
                .ToList();

            if (relationPriceProductsValid.Count == 0)
            {
                return (null, decimal.Zero, decimal.Zero);
            }

            // Every remaining sibling has ratio at or below totalAmount, so the closest one is the
            // largest ratio; OrderBy is stable, so among equal ratios the earlier list entry wins.
            relationPriceProductsValid = relationPriceProductsValid
                .OrderBy(price => Math.Abs(totalAmount - price.ratio)).ToList();

            // When the best match is the product's own unit there is nothing to borrow, and the
            // normal price path is used.
            if (relationPriceProductsValid[0].ratio == ratio)
            {
                return (null, decimal.Zero, decimal.Zero);
            }

            // Continuing the example: divisor 12 / 1 = 12, so the unit price is 100 / 12 ≈ 8.33
            // and the cost is scaled the same way.
            decimal relationDivisor = relationPriceProductsValid[0].ratio.Divide(ratio);

            return (
                relationPriceProductsValid[0],
                relationPriceProductsValid[0].price.Divide(relationDivisor),
                relationPriceProductsValid[0].cost.Divide(relationDivisor)
            );
        }

        /// <summary>
        /// While a line's price is flagged as edited or updated, its current price (walk-in) or
        /// special_price (member) is kept; otherwise the value captured in price_before_update is
        /// restored, which undoes any level, wholesale or relation price written by an earlier
        /// call.
        /// </summary>
        private decimal GetDefaultProductPrice(Product product, Member member)
        {
            if (product.is_update_price_order_lines || product.status_edited_price)
            {
                //Case : 1 In Sale Terminal if doesn't specific member
                //Case : 2 In Edit Price page
                return !hasMemberSelected(member) ? product.price.ToDecimal() : product.special_price.ToDecimal();
            }
            else
            {
                //Case : 3 In Sale Terminal if have member
                //Case : 4 In Edit Price page
                return product.price_before_update.ToDecimal();
            }

        }

        /// <summary>
        /// The receipt shows special_price when a member is selected, else price; both were already
        /// set by GetProductPrice or HandleUpdateOrder.
        /// </summary>
        public double GetProductPriceForReceipt(Product product, bool isTaxInclusive, int roundingRule, double roundingRuleValue, Member member = null)
        {
            double price = hasMemberSelected(member) ? product.special_price : product.price;
            return price;
        }

        public double GetProductTotalPaidForReceipt(double priceIncludeDiscount, Product product, bool isTaxInclusive)
        {
            // Per-unit VAT is added only when prices are not tax inclusive; the sum is multiplied
            // by stock and the line's stored rounding_amount is added. Example: 100 ex-VAT,
            // vat_per_unit 7, stock 2, rounding 0.5 gives 214.5.
            double price_include_vat = isTaxInclusive ? priceIncludeDiscount : priceIncludeDiscount.Addition(product.vat_per_unit).ToDouble();

            return price_include_vat.Multiply(product.stock).Addition(product.rounding_amount).ToDouble();
        }

        /// <summary>
        /// Returns the line's whole discount (not per unit): zero when discount is off, the stored
        /// ceiling_discount_price when ceiling_status is set, otherwise the per-unit discount times
        /// stock.
        /// </summary>
        public double GetTotalDiscountProductForReceipt(decimal price, Product product, bool ceiling_status)
        {
            //กรณี ปิดไว้ไม่ต้อง call function
            if (!product.discount_status)
            {
                return 0;
            }
            // ใช้ data สำหรับ ภาษี Ceiling
            if (ceiling_status)
            {
                return product.ceiling_discount_price;
            }

            decimal discount = price;
            // For discount types other than 2, cost_discount_price is a fixed amount per unit.
            decimal total_discount = product.cost_discount_price.ToDecimal();

            // ถ้าคูณ %
            if (product.discount_type == 2)
            {
                // Type 2 treats cost_discount_price as a percent of the unit price. Example: price
                // 200, 10 percent gives 20 per unit, and stock 3 gives 60.
                decimal percent = product.cost_discount_price.Divide(100d);
                total_discount = discount.Multiply(percent);
            }

            return total_discount.Multiply(product.stock).ToDouble();
        }
        /// <summary>
        /// Derives VAT as the rounded grand total minus the rounded sum of the two subtotals, so
        /// the VAT line absorbs rounding and the three printed figures add up. Only _subTotal gates
        /// the result: when it is zero or negative, zero is returned without looking at the other
        /// figures.
        /// </summary>
        public double GetVatForReceipt(double _subTotalExVAT, double _subTotal, double _grandTotal, int decimalPlaces)
        {
            if (_subTotal <= 0)
            {
                return 0;
            }
            // Example with 2 places: subtotals 0 and 93.4579 and a grand total of 100 give 0 +
            // 93.46 = 93.46, so VAT is 100 − 93.46 = 6.54.
            double subTotalIncludeVatRounded = Math.Round(_subTotalExVAT, decimalPlaces, MidpointRounding.AwayFromZero);
            double decSub_amount = Math.Round(_subTotal, decimalPlaces, MidpointRounding.AwayFromZero);
            double decTotal_paid = subTotalIncludeVatRounded.Addition(decSub_amount).ToDouble();
            double decTotal_Amount = Math.Round(decTotal_paid, decimalPlaces, MidpointRounding.AwayFromZero);
            double grandTotal = Math.Round(_grandTotal, decimalPlaces, MidpointRounding.AwayFromZero);
            return grandTotal.Subtract(decTotal_Amount).ToDouble();
        }

        /// <summary>
        /// Per-unit discount only, not multiplied by stock; when the product enables rounding the
        /// amount goes through AdjustProductDiscountRounding against the unit price.
        /// </summary>
        public decimal GetProductDiscountForReceipt(decimal price, Product product, int roundingRule, double roundingRuleValue)
        {
            //กรณี ปิดไว้ไม่ต้อง call function
            if (!product.discount_status)
            {
                return decimal.Zero;
            }

            // A fixed-amount discount is taken as stored; type 2 below replaces it with a percent
            // of the price.
            decimal discount = product.cost_discount_price.ToDecimal();

            // ถ้าคูณ %
            if (product.discount_type == 2)
            {
                decimal percent = product.cost_discount_price.Divide(100d);
                discount = price.Multiply(percent);
            }

            if (!product.enable_rounding)
            {
                return discount;
            }

            decimal discountRounded = Utility.Instance.AdjustProductDiscountRounding(discount, price, roundingRule);
            return discountRounded;
        }

        public decimal GetProductPriceIncludeDiscount(decimal price, Product product, int roundingRule, double roundingRuleValue)
        {
            // The public form passes no stored rounding, so the current discount rounding rule
            // applies.
            return GetProductPriceIncludeDiscount(price, product, roundingRule, roundingRuleValue, null);
        }

        /// <summary>
        /// Unit price after the per-unit discount. With rounding enabled the discount is rounded
        /// first (with the stored rule and value when given, else the current rule) and the
        /// discounted price is rounded again with the order rule. Example without rounding: price
        /// 100, type 2, 15 percent gives discount 15 and returns 85.
        /// </summary>
        private decimal GetProductPriceIncludeDiscount(decimal price, Product product, int roundingRule, double roundingRuleValue, (int rule, double value)? storedDiscountRounding)
        {
            decimal discount_price = price;
            //กรณี ปิดไว้ไม่ต้อง call function
            if (!product.discount_status)
            {
                return discount_price;
            }

            decimal discount = product.cost_discount_price.ToDecimal();

            // ถ้าคูณ %
            if (product.discount_type == 2)
            {
                decimal percent = product.cost_discount_price.Divide(100d);
                discount = discount_price.Multiply(percent);
            }

            decimal discountRounded = discount;
            if (product.enable_rounding)
            {
                // The stored pair lets receipts of already-saved orders reproduce the discount
                // rounding that was in force, through the HandleUpdateOrderListForReceipt overload
                // that takes it.
                discountRounded = storedDiscountRounding != null ?
                    Utility.Instance.AdjustProductDiscountRounding(discount, discount_price, roundingRule, storedDiscountRounding.Value.rule, storedDiscountRounding.Value.value) :
                    Utility.Instance.AdjustProductDiscountRounding(discount, discount_price, roundingRule);
            }

            decimal discountSub = discount_price.Subtract(discountRounded);
            //!product.enable_rounding ยอด discountSub เป็นทศนิยม 5 ตำแหน่ง
            if (!product.enable_rounding)
            {
                return discountSub;
            }

            // การคำนวนเรื่องราคาที่อาจจะทำให้ทศนิยมมี 5 ตำแทน่งก็ให้ rounding ให้
            decimal discountRoundingPrice = Utility.Instance.AdjustRoundingNumber(discountSub, roundingRule, roundingRuleValue);
            return discountRoundingPrice;
        }

        /// <summary>
        /// Line total before discount: (unit price + per-unit VAT) × stock, rounded when the
        /// product enables rounding. Example: 50 + 3.5 VAT, stock 4 gives 214.
        /// </summary>
        public decimal GetTotalProductPriceExcludeDiscount(decimal price, decimal vatPerUnit, Product product, int roundingRule, double roundingRuleValue)
        {
            decimal priceIncludeVat = price;
            decimal totalPrice = priceIncludeVat.Addition(vatPerUnit).Multiply(product.stock);

            //กรณี ปิดไว้ไม่ต้อง call function
            if (!product.enable_rounding)
            {
                return totalPrice;
            }

            decimal totalPriceRounded = Utility.Instance.AdjustRoundingNumber(totalPrice, roundingRule, roundingRuleValue);
            return totalPriceRounded;
        }

        /// <summary>
        /// Returns (line total, per-unit VAT, rounding adjustment). VAT is charged on the
        /// discounted price, and only when isCalculateVatPerUnit is set and the product is not
        /// VAT-exempt; the adjustment is rounded total minus raw total and may be negative.
        /// </summary>
        public (decimal, decimal, decimal) GetProductTotalPaid(decimal price, Product product, int roundingRule, double roundingRuleValue, Shop shopSetting, bool isCalculateVatPerUnit)
        {
            decimal totalPaid = 0M;

            decimal discountedPrice = GetProductPriceIncludeDiscount(price, product, roundingRule, roundingRuleValue);

            decimal vatPerUnit = 0;
            // Example: discounted 100 at 7 percent gives vatPerUnit 7 and a unit price of 107;
            // stock 3 then gives 321 before rounding.
            if (isCalculateVatPerUnit && !product.exclude_vat)
            {
                var vatRatio = GetVatRate(shopSetting);
                vatPerUnit = discountedPrice.Multiply(vatRatio);
                discountedPrice = discountedPrice.Addition(vatPerUnit);
            }

            totalPaid = discountedPrice.Multiply(product.stock);

            // Rounding uses the order price rule passed in, not the bill rounding rule, so each
            // line is rounded on its own.
            decimal totalPaidRounded = product.enable_rounding ? Utility.Instance.AdjustRoundingNumber(totalPaid, roundingRule, roundingRuleValue) : totalPaid;
            decimal roundingAmount = totalPaidRounded.Subtract(totalPaid);
            return (totalPaidRounded, vatPerUnit, roundingAmount);
        }

        /// <summary>
        /// Sum of line totals after line-level discounts; because GetProductPrice runs for every
        /// line, this also rewrites each line's price fields and flags as a side effect.
        /// </summary>
        public decimal GetTotalPriceIncludeDiscount(Member member, List<Product> orderProducts, int roundingRule, double roundingRuleValue, Shop shopSetting, bool isCalculateVatPerUnit, Dictionary<string, string> relationPriceParentDict, Dictionary<string, List<RelationPriceProduct>> relationPriceDict)
        {
            return orderProducts.Aggregate(decimal.Zero, (sum, order) =>
            {
                decimal price = GetProductPrice(order, member, orderProducts, roundingRule, roundingRuleValue, relationPriceParentDict, relationPriceDict);
                decimal totalPrice = GetProductTotalPaid(price, order, roundingRule, roundingRuleValue, shopSetting, isCalculateVatPerUnit).Item1;
                return sum.Addition(totalPrice);
            });
        }

        /// <summary>
        /// Type 2 treats rate as a percent of the given total (10 on 450 gives 45); any other type
        /// uses rate as a fixed amount. Either way the result goes through
        /// AdjustBillDiscountRounding with the bill rounding rule.
        /// </summary>
        public decimal GetDiscountBillValue(int discountType, decimal rate, decimal totalPriceIncludeDiscountAll, SolveNorettings settings)
        {
            decimal discountValue = rate;
            if (discountType == 2)
            {
                decimal percent = rate.Divide(100M);
                discountValue = totalPriceIncludeDiscountAll.Multiply(percent);
            }
            return Utility.Instance.AdjustBillDiscountRounding(discountValue, totalPriceIncludeDiscountAll, settings.RoundingRule);
        }

        /// <summary>
        /// The order of steps matters: line totals, then promotions, then coupons capped so
        /// promotion plus coupons do not pass the line total, then member points, then the bill
        /// discount on what remains, then service charge, VAT split, merchant fee and bill
        /// rounding. Each discount is measured against what is left after the earlier ones.
        /// </summary>
        public SummaryReceipt GetSummaryReceipt(RawSummaryReceipt raw)
        {
            Member member = raw.Member;
            List<Product> orders = raw.Orders;
            decimal usePointValue = raw.UsePointValue.ToDecimal();
            decimal discountPointValue = raw.DiscountPointValue.ToDecimal();
            Shop shopSetting = raw.ShopSetting;
            int discountBillType = raw.DiscountBillType;
            decimal discountBillValue = raw.DiscountBillValue.ToDecimal();
            bool isUseServiceCharge = raw.isUseServiceCharge;
            bool isEnableAvoidVat = raw.isEnableAvoidVat;
            List<Promotion> promotions = raw.Promotions;
            List<DiscountExtra> discountCoupons = raw.DiscountCoupons;
            SolveNorettings solveNorettings = raw.SolveNorettings;

            List<MerchantFeeData> merchantFeeDict = raw.MerchantFeeList;
            MerchantFeeData merchantFeeData = raw.MerchantFee;

            bool isEnableRestaurant = solveNorettings.isEnableRestaurant;
            double serviceChargeRate = solveNorettings.ServiceChargeRate;

            // VAT is added on top only when the shop is registered, prices are not tax inclusive
            // and avoid-VAT is off for this sale.
            bool isTaxExclusive = shopSetting.register_vat && !shopSetting.product_tax_inclusive && !isEnableAvoidVat;//สินค้าแบบ ExcludeVat
            Dictionary<string, string> relationPriceParentDict = raw.RelationPriceParentDict;
            Dictionary<string, List<RelationPriceProduct>> relationPriceDict = raw.RelationPriceDict;

            int decimalPlaces = Utility.Instance.ShopCurrency.decimal_places;
            // With vat_layout 2, VAT is not added per line; it is computed once on the bill in
            // GetNewSubTotalBill and added back at totalPaidBeforeRounding, so lines are priced
            // here as if tax inclusive.
            bool isTaxExclusiveFinal = isTaxExclusive && shopSetting.vat_layout == 2 ? false : isTaxExclusive;

            // Lines are priced with the order rounding rule; the bill rounding rule is applied
            // only once, near the end.
            decimal subTotalBeforeDiscount = GetTotalPriceIncludeDiscount(member, orders, solveNorettings.OrderPriceRoundingRule, solveNorettings.OrderPriceRoundingRuleValue, shopSetting, isTaxExclusiveFinal, relationPriceParentDict, relationPriceDict);//subTotalBeforeDiscount เท่ากับ totalPrice ของ ExcludeVat
            List<DiscountExtra> discountPromotionList = GetDiscountPromotionList(promotions, orders);
            decimal totalDiscountPromotion = GetTotalDiscountPromotion(discountPromotionList);
            //การ get discountPromotionFinal ต้องยึด promotion intermediate ตอน cap discount ด้วย
            var (capCouponList, totalDiscountCoupon) = CapCouponDiscountToSalePrice(discountCoupons, subTotalBeforeDiscount, totalDiscountPromotion, promotions);
            discountCoupons = capCouponList;
            decimal discountPromotionFinal = totalDiscountCoupon;
            decimal discountPromotionFinalConverted = totalDiscountPromotion.Addition(discountPromotionFinal);
            // The amount left for points is clamped at zero so a promotion larger than the cart
            // cannot produce a negative base.
            decimal totalPriceIncludeDiscountForMemberPoint = Math.Max(decimal.Zero, subTotalBeforeDiscount.Subtract(discountPromotionFinalConverted));
            decimal usePointValueOrigin = usePointValue;
            decimal discountPointValueOrigin = discountPointValue;
            List<MemberPointHistory> pointHistoryList = new List<MemberPointHistory>();
            // Points are recomputed only when their value exceeds what is left to pay; otherwise
            // the requested points and their value pass through unchanged, and no point history
            // entry is built.
            if (discountPointValue > totalPriceIncludeDiscountForMemberPoint)
            {
                SummaryMemberPoint memberPointResult = GetSummaryMemberPoint(
                    totalPriceIncludeDiscountForMemberPoint,
                    usePointValueOrigin,
                    shopSetting,
                    member,
                    solveNorettings
                );

                usePointValueOrigin = memberPointResult.UsePointValue;
                discountPointValueOrigin = memberPointResult.DiscountPointValue;
                // The history entry records the clamped number of points actually used.
                pointHistoryList = GetPointHistoryList(member, usePointValueOrigin);
            }

            decimal subTotalAfterDiscountPromotion = subTotalBeforeDiscount.Subtract(discountPromotionFinalConverted);
            decimal finalPaid = subTotalAfterDiscountPromotion.Subtract(discountPointValueOrigin);

            // The bill discount is measured on what remains after promotions, coupons and points.
            decimal discountBillPercentValue = GetDiscountBillValue(discountBillType, discountBillValue, finalPaid, solveNorettings);
            // The computed bill discount is kept for the receipt's percent field only when the
            // type is percent; a fixed discount reports zero there.
            decimal discountBillPercentValueOrigin = discountBillType == 2 ? discountBillPercentValue : decimal.Zero;

            decimal totalPaid = finalPaid.Subtract(discountBillPercentValue);
            decimal extraDiscount = decimal.Zero;

            // If the bill discount drives the total negative, both the fixed rate and its computed
            // value are cut by the overshoot, never below zero, and the total becomes zero.
            // Example: 40 left, fixed discount 50: totalPaid is −10, both values become 40 and
            // totalPaid 0.
            if (totalPaid < decimal.Zero)
            {
                discountBillValue = Math.Max(decimal.Zero, discountBillValue.Addition(totalPaid));
                discountBillPercentValue = Math.Max(decimal.Zero, discountBillPercentValue.Addition(totalPaid));

                totalPaid = decimal.Zero;
                // In the overshoot case the reported total discount uses the clamped rate;
                // otherwise it uses the computed bill discount, plus promotions, coupons and
                // points in both cases.
                extraDiscount = discountBillValue.Addition(discountPromotionFinalConverted).Addition(discountPointValueOrigin);
            }
            else
            {
                extraDiscount = discountBillPercentValue.Addition(discountPromotionFinalConverted).Addition(discountPointValueOrigin);
            }

            decimal serviceChargeValue = decimal.Zero;
            decimal beforeServiceCharge = decimal.Zero;
            decimal beforeServiceChargeExcludeVat = decimal.Zero;
            decimal totalPriceExcludeDiscount = decimal.Zero;
            decimal vatPerRate = GetVatRate(shopSetting).Addition(1d);

            //Service charge case 0
            if (isEnableRestaurant && isUseServiceCharge)
            {
                // Service charge is a percent of the total after every discount. Example: 10
                // percent on 500 gives 50 and a new total of 550.
                beforeServiceCharge = totalPaid;
                decimal amt = serviceChargeRate.Divide(100M);
                serviceChargeValue = totalPaid.Multiply(amt);
                totalPaid = beforeServiceCharge.Addition(serviceChargeValue);

                //BeforeServiceChargeExcludeVat
                beforeServiceChargeExcludeVat = beforeServiceCharge;
                //TotalPriceExcludeDiscount
                totalPriceExcludeDiscount = beforeServiceCharge + extraDiscount;
            }
            else
            {
                serviceChargeValue = decimal.Zero;
                beforeServiceChargeExcludeVat = totalPaid;
                totalPriceExcludeDiscount = totalPaid + extraDiscount;
            }

            //Promotion / Coupon/  Redeem
            var (subTotal, subTotalExcludeVat, vatValue) = GetNewSubTotalBill(raw, serviceChargeValue, totalPaid, discountBillPercentValue, discountPointValueOrigin, discountPromotionList, discountCoupons, isEnableAvoidVat);
            decimal totalPaidBeforeRounding;
            // Only in the vat_layout 2 exclusive case is VAT added on top of the bill here,
            // matching the per-line choice made at isTaxExclusiveFinal.
            if (isTaxExclusive && shopSetting.vat_layout == 2)
            {
                totalPaidBeforeRounding = totalPaid.Addition(vatValue);
            }
            else
            {
                totalPaidBeforeRounding = totalPaid;
            }

            // Points are earned on the amount before merchant fee and bill rounding.
            decimal newPointValue = GetNewPoint(totalPaidBeforeRounding, shopSetting, member);
            string textNewPoint = GetTextNewPoint(newPointValue, member);
            decimal merchantFeeAmount = decimal.Zero;

            //Merchant Fee
            bool hasMerchantFee = merchantFeeDict != null && merchantFeeDict.Count > 0;
            int type = merchantFeeData != null ? merchantFeeData.type : 0;
            double value = merchantFeeData != null ? merchantFeeData.value : 0;
            if (hasMerchantFee && type > 0 && value > 0)
            {
                // The fee is computed on the total including any VAT added above and is itself
                // added before rounding.
                merchantFeeAmount = CalculateMerchantFee(totalPaidBeforeRounding, type, value, decimalPlaces);
                totalPaidBeforeRounding = totalPaidBeforeRounding.Addition(merchantFeeAmount);
            }

            //มี service จะเพิ่ม servicecharge เข้าไปด้วย
            decimal roundingOriginAmount = totalPaidBeforeRounding;
            // Bill rounding uses RoundingRule and RoundingRuleValue, separate from the order price
            // rule used for lines.
            totalPaidBeforeRounding = Utility.Instance.AdjustRoundingNumber(totalPaidBeforeRounding, solveNorettings.RoundingRule, solveNorettings.RoundingRuleValue);
            // Positive when rounding went up, negative when down. Example: 123.47 rounded to
            // 123.50 gives 0.03.
            decimal roundingAmount = totalPaidBeforeRounding.Subtract(roundingOriginAmount);

            // The VAT-net part and the exempt part are passed in the order CalculationSubTotal's
            // preSubTotal and preSubTotalExcludeVat parameters expect, and come back as (VAT-net,
            // exempt).
            var (finalSubTotal, finalSubTotalExcludeVat) = CalculationSubTotal(shopSetting, subTotalExcludeVat, subTotal, roundingAmount, totalPaidBeforeRounding, merchantFeeAmount);
            int vatDecimalPlaces = Utility.Instance.ShopCurrency.decimal_places;
            // VAT is recomputed against the rounded total including any fee, so the VAT line
            // absorbs rounding and fee.
            vatValue = GetVatForReceipt(finalSubTotalExcludeVat.ToDouble(), finalSubTotal.ToDouble(), totalPaidBeforeRounding.ToDouble(), vatDecimalPlaces).ToDecimal();
            decimal finalSubTotalValue = finalSubTotal;
            decimal finalSubTotalExcludeVatValue = finalSubTotalExcludeVat;
            // Fee and rounding are also expressed net of VAT for the vat_layout 2 exclusive case;
            // both helpers return zero otherwise.
            decimal merchantFeeAmountExcludeVat = CalculateMerchantFeeExcludeVat(shopSetting, isTaxExclusive, totalPaid, finalSubTotal, finalSubTotalExcludeVat, roundingAmount, merchantFeeAmount, vatDecimalPlaces);
            decimal totalPaidBeforeRoundingExcludeVat = totalPaid.Addition(merchantFeeAmountExcludeVat);
            decimal roundingAmountExcludeVat = CalculateRoundingExcludeVat(shopSetting, isTaxExclusive, totalPaidBeforeRoundingExcludeVat, finalSubTotal, finalSubTotalExcludeVat, vatDecimalPlaces);
            //SummaryReceiptData
            totalPaidBeforeRounding = roundingOriginAmount;
            List<DiscountExtra> discountExtraList = GetDiscountExtraList(
                discountPromotionList,
                discountCoupons,
                usePointValueOrigin
            );
            // Promotions and coupons plus points only; the bill discount is reported separately.
            decimal discountExtraValue = discountPromotionFinalConverted.Addition(discountPointValueOrigin);
            // Total quantity is the sum of stock over all lines, fractional quantities included.
            decimal qty = orders.Aggregate(decimal.Zero, (sum, order) =>
            {
                return sum.Addition(order.stock);
            });

            var summaryReceiptData = new SummaryReceipt()
            {
                DiscountCoupons = discountCoupons,
                DiscountPromotionList = discountPromotionList,
                DiscountPromotionValue = discountPromotionFinalConverted.ToDouble(),
                UsePointValue = usePointValueOrigin.ToDouble(),
                DiscountPointValue = discountPointValueOrigin.ToDouble(),
                NewPointValue = newPointValue.ToDouble(),
                NewPointText = textNewPoint,
                PointHistoryList = pointHistoryList,
                DiscountBillPercentValue = discountBillPercentValueOrigin.ToDouble(),
                TotalPriceExcludeDiscount = totalPriceExcludeDiscount.ToDouble(),
                DiscountBillValue = discountBillValue.ToDouble(),
                DiscountAll = extraDiscount.ToDouble(),
                BeforeServiceCharge = beforeServiceCharge.ToDouble(),
                ServiceChargeRate = serviceChargeRate,
                ServiceChargeValue = serviceChargeValue.ToDouble(),
                isUseServiceCharge = isUseServiceCharge,
                SubTotal = totalPaid.ToDouble(),
                SubTotalIncludeVat = finalSubTotalValue.ToDouble(),
                SubTotalExcludeVat = finalSubTotalExcludeVatValue.ToDouble(),
                VatValue = vatValue.ToDouble(),
                RoundingAmount = roundingAmount.ToDouble(),
                RoundingAmountExcludeVat = roundingAmountExcludeVat.ToDouble(),
                MerchantFeeAmount = merchantFeeAmount.ToDouble(),
                MerchantFeeAmountExcludeVat = merchantFeeAmountExcludeVat.ToDouble(),
                TotalPaid = roundingOriginAmount.ToDouble(),
                DiscountExtraList = discountExtraList,
                DiscountExtraValue = discountExtraValue.ToDouble(),
                TotalStock = qty.ToDouble()
            };

            return summaryReceiptData;
        }

        /// <summary>
        /// Type 1 is a fixed fee returned unchanged; any other type is a percent clamped to 0–100,
        /// applied to the amount and rounded half away from zero. Example: 3 percent of 250.50 with
        /// 2 places gives 7.515, rounded to 7.52.
        /// </summary>
        public decimal CalculateMerchantFee(decimal totalPaidIncludeDiscount, int type, double value, int decimalPlaces)
        {
            if (type == 1)
            {
                return value.ToDecimal();
            }

            double safePercent = Math.Max(0, Math.Min(100, value));
            decimal percentRate = (safePercent / 100).ToDecimal();
            decimal feeAmount = totalPaidIncludeDiscount.Multiply(percentRate);
            return Math.Round(feeAmount, decimalPlaces, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// preSubTotal is the VAT-net part and preSubTotalExcludeVat the exempt part, as
        /// GetSummaryReceipt passes them; the local vatValue holds grand total minus the exempt
        /// part. With no rounding or fee the pair passes through, unless a part is non-positive,
        /// which moves everything to the exempt side as (0, grandTotal). With an adjustment the net
        /// part is rebuilt from the grand total, spreading rounding and fee into it.
        /// </summary>
        public (decimal, decimal) CalculationSubTotal(Shop shopSetting, decimal preSubTotal, decimal preSubTotalExcludeVat, decimal roundingAmount, decimal grandTotal, decimal merchantFeeAmount)
        {
            decimal vatValue = grandTotal.Subtract(preSubTotalExcludeVat);
            bool hasAdjustment = roundingAmount != decimal.Zero || merchantFeeAmount > decimal.Zero;

            if (preSubTotal <= decimal.Zero || vatValue <= decimal.Zero)
            {
                if (!hasAdjustment)
                {
                    return (decimal.Zero, grandTotal);
                }
            }

            if (!hasAdjustment)
            {
                return (preSubTotal, preSubTotalExcludeVat);
            }

            if (vatValue <= decimal.Zero)
            {
                return (decimal.Zero, grandTotal);
            }

            // Example: grand total 107.50, exempt 0, rate 7 percent gives 107.50 / 1.07 ≈ 100.47
            // as the new net part.
            decimal vatRate = GetVatRate(shopSetting).Addition(1d);
            decimal subTotal = vatValue.Divide(vatRate);
            return (subTotal, preSubTotalExcludeVat);
        }

        /// <summary>
        /// Applies only to a registered, tax-exclusive shop with vat_layout 2; every other case
        /// returns zero.
        /// </summary>
        public decimal CalculateMerchantFeeExcludeVat(Shop shopSetting, bool isTaxExclusive, decimal totalPaidIncludeDiscount, decimal finalSubTotal, decimal finalSubTotalExcludeVat, decimal roundingAmount, decimal merchantFeeAmount, int decimalPlaces)
        {
            if (shopSetting.register_vat == false || !isTaxExclusive || shopSetting.vat_layout != 2)
            {
                return decimal.Zero;
            }

            // Without rounding, the fee net of VAT is the rounded sum of both subtotals minus the
            // rounded total paid before the fee, so it is whatever those figures leave over.
            if (roundingAmount == decimal.Zero)
            {
                decimal totalPaidIncludeDiscountRounded = Math.Round(totalPaidIncludeDiscount.ToDouble(), decimalPlaces, MidpointRounding.AwayFromZero).ToDecimal();
                decimal finalSubTotalExcludeVatRounded = Math.Round(finalSubTotalExcludeVat.ToDouble(), decimalPlaces, MidpointRounding.AwayFromZero).ToDecimal();
                decimal finalSubTotalRounded = Math.Round(finalSubTotal.ToDouble(), decimalPlaces, MidpointRounding.AwayFromZero).ToDecimal();
                decimal merchantFeeIncludeVatAmount = Math.Round(finalSubTotalExcludeVatRounded.Addition(finalSubTotalRounded).ToDouble(), decimalPlaces, MidpointRounding.AwayFromZero).ToDecimal();
                return Math.Round(merchantFeeIncludeVatAmount.Subtract(totalPaidIncludeDiscountRounded).ToDouble(), decimalPlaces, MidpointRounding.AwayFromZero).ToDecimal();
            }

            // With rounding present the fee is taken back out of VAT directly. Example: fee 10.70
            // at 7 percent gives 10.00.
            decimal vatRate = GetVatRate(shopSetting).Addition(1d);
            return Math.Round(merchantFeeAmount.Divide(vatRate).ToDouble(), decimalPlaces, MidpointRounding.AwayFromZero).ToDecimal();
        }

        /// <summary>
        /// Same gate as the fee helper; the result is the rounded sum of both subtotals minus the
        /// rounded total paid plus fee net of VAT. Example: subtotals 0 and 100.47 and base 100.40
        /// give 0.07.
        /// </summary>
        public decimal CalculateRoundingExcludeVat(Shop shopSetting, bool isTaxExclusive, decimal totalPaidIncludeDiscount, decimal finalSubTotal, decimal finalSubTotalExcludeVat, int decimalPlaces)
        {
            if (shopSetting.register_vat == false || !isTaxExclusive || shopSetting.vat_layout != 2)
            {
                return decimal.Zero;
            }

            decimal totalPaidIncludeDiscountRounded = Math.Round(totalPaidIncludeDiscount.ToDouble(), decimalPlaces, MidpointRounding.AwayFromZero).ToDecimal();
            decimal finalSubTotalExcludeVatRounded = Math.Round(finalSubTotalExcludeVat.ToDouble(), decimalPlaces, MidpointRounding.AwayFromZero).ToDecimal();
            decimal finalSubTotalRounded = Math.Round(finalSubTotal.ToDouble(), decimalPlaces, MidpointRounding.AwayFromZero).ToDecimal();
            decimal merchantFeeIncludeVatAmount = Math.Round(finalSubTotalExcludeVatRounded.Addition(finalSubTotalRounded).ToDouble(), decimalPlaces, MidpointRounding.AwayFromZero).ToDecimal();
            return Math.Round(merchantFeeIncludeVatAmount.Subtract(totalPaidIncludeDiscountRounded).ToDouble(), decimalPlaces, MidpointRounding.AwayFromZero).ToDecimal();
        }

        /// <summary>
        /// Builds a new paused-sale record from a deep copy, so the passed pauseSale is left as it
        /// was; products and summary figures are serialized or copied onto it, and increment_number
        /// goes up by one unless ignoreIncrement is set.
        /// </summary>
        public PauseSale GetNewPauseSale(PauseSale pauseSale, List<Product> productToList, SummaryReceipt summaryReceipt, bool ignoreIncrement = false, PauseSale pauseSaleDB = null)
        {
            var newPauseSale = pauseSale.CreateDeepCopy();
            newPauseSale.queue_number = newPauseSale.queue_number;
            if (!ignoreIncrement)
            {
                newPauseSale.increment_number = newPauseSale.increment_number + 1; ;
            }

            // Two timestamps are written, one in the shared format and one for Android clients.
            newPauseSale.timestamp = Utility.Instance.GetDateTimeCurrent();
            //Product
            newPauseSale.product_list = Utility.Instance.SerializeObject(productToList);
            //Summary
            newPauseSale.sub_total = summaryReceipt.SubTotal;
            newPauseSale.sub_total_include_vat = summaryReceipt.SubTotalIncludeVat;
            newPauseSale.sub_total_exclude_vat = summaryReceipt.SubTotalExcludeVat;
            newPauseSale.total = summaryReceipt.TotalPaid;
            newPauseSale.rounding_amount = summaryReceipt.RoundingAmount;
            newPauseSale.rounding_amount_exclude_vat = summaryReceipt.RoundingAmountExcludeVat;
            newPauseSale.discount_rate = summaryReceipt.DiscountBillValue;
            newPauseSale.use_point_value = summaryReceipt.UsePointValue;
            newPauseSale.discount_point = summaryReceipt.DiscountPointValue;
            newPauseSale.point_history_list = Utility.Instance.SerializeObject(summaryReceipt.PointHistoryList);
            newPauseSale.amount = productToList.Count();
            // Discount type 1 stores the fixed bill discount; any other type stores the computed
            // percent amount.
            newPauseSale.bill_discount = newPauseSale.discount_type == 1
                ? summaryReceipt.DiscountBillValue
                : summaryReceipt.DiscountBillPercentValue;

            newPauseSale.is_use_service_charge = summaryReceipt.isUseServiceCharge;
            // Without service charge every service field is zeroed so values from the copied
            // record do not survive.
            if (summaryReceipt.isUseServiceCharge)
            {
                newPauseSale.before_service_charge = summaryReceipt.BeforeServiceCharge;
                // The percent is stored as a fraction next to the raw rate: 10 becomes 0.1.
                newPauseSale.service_charge_percent = summaryReceipt.ServiceChargeRate / 100;
                newPauseSale.service_charge_rate = summaryReceipt.ServiceChargeRate;
                newPauseSale.service_charge_total = summaryReceipt.ServiceChargeValue;
            }
            else
            {
                newPauseSale.before_service_charge = 0;
                newPauseSale.service_charge_percent = 0;
                newPauseSale.service_charge_rate = 0;
                newPauseSale.service_charge_total = 0;
            }

            //Promotion
            newPauseSale.promotion_discount = summaryReceipt.DiscountPromotionValue;
            //Member Point
            newPauseSale.new_point = summaryReceipt.NewPointValue;
            newPauseSale.timestamp_android = Utility.Instance.GetDateTimeCurrentForAndroid();

            // DiscountPromotionValue already contains coupons, so this is bill plus promotion plus
            // coupon plus point discount.
            newPauseSale.discount_all = newPauseSale.bill_discount
                .Addition(newPauseSale.promotion_discount)
                .Addition(newPauseSale.discount_point)
                .ToDouble();

            // Only _id and qty are kept per coupon; HandleRestoreDiscountCoupon rebuilds full
            // coupons from these pairs.
            var dataDiscountCoupon = summaryReceipt.DiscountCoupons.Select(coupon => new { _id = coupon._id, qty = coupon.qty });

            newPauseSale.discount_coupon = Utility.Instance.SerializeObject(dataDiscountCoupon);
            // Sub-table assignments are taken from the stored record when one is given, since the
            // incoming copy may not carry them.
            if (pauseSaleDB != null)
			{
                newPauseSale.sub_table_list = pauseSaleDB.sub_table_list;
			}
            newPauseSale.merchant_fee_total = summaryReceipt.MerchantFeeAmount;
            newPauseSale.merchant_fee_total_exclude_vat = summaryReceipt.MerchantFeeAmountExcludeVat;
            newPauseSale.total_vat = summaryReceipt.VatValue;
            return newPauseSale;
        }

        /// <summary>
        /// Builds at most one UsePoint entry whose balance is point_value minus pending points
        /// minus points used. Example: 500, pending 20, used 100 gives 380. A null member or zero
        /// points gives an empty list.
        /// </summary>
        private List<MemberPointHistory> GetPointHistoryList(Member member, decimal usePointValue)
        {
            List<MemberPointHistory> memberPointsList = new List<MemberPointHistory>();
            if (member != null && usePointValue > decimal.Zero)
            {
                decimal currentPoint = member.point_value.Subtract(member.pending_point);
                decimal newPointBalance = currentPoint.Subtract(usePointValue);
                var memberPoint = new MemberPointHistory()
                {
                    timestamp = Utility.Instance.GetDateTimeCurrent(),
                    type = (int)Model.Enum.PointType.UsePoint,
                    get_point = false,
                    value = usePointValue.ToDouble(),
                    balance = newPointBalance.ToDouble()
                };
                memberPointsList.Add(memberPoint);
            }
            return memberPointsList;
        }

        /// <summary>
        /// Coupons come first, then promotions, then one redeem entry whose title shows the points
        /// used with thousands separators and no decimals.
        /// </summary>
        private List<DiscountExtra> GetDiscountExtraList(List<DiscountExtra> discountPromotions, List<DiscountExtra> discountCoupons, decimal usePointValue)
        {
            List<DiscountExtra> discountExtraList = new List<DiscountExtra>();
            if (discountCoupons?.Count > 0)
            {
                discountExtraList.AddRange(discountCoupons);
            }
            if (discountPromotions?.Count > 0)
            {
                discountExtraList.AddRange(discountPromotions);
            }
            if (usePointValue > decimal.Zero)
            {
                DiscountExtra p = new DiscountExtra()
                {
                    title = $"{"RedeemPoint".Translate()}" + string.Format(" -{0:N0}", usePointValue),
                };
                discountExtraList.Add(p);

            }

            return discountExtraList;
        }

        /// <summary>
        /// Points earned on a paid amount. With level_price_point the highest tier whose
        /// price_per_level is reached is used; otherwise get_price_per_point and
        /// member_point_per_price apply, each defaulting to 1 when not positive. Points are
        /// floor(paid / price per point) × points per price. Example: 100 per point, 1 point each,
        /// paid 350 gives 3.
        /// </summary>
        private decimal GetNewPoint(decimal totalPaid, Shop shopSetting, Member member)
        {
            if (member == null)
            {
                return decimal.Zero;
            }

            if (!shopSetting.member_point_status)
            {
                return decimal.Zero;
            }

            double pricePerPoint = 0;
            double pointPerPrice = 0;
            double newTotalPaid = totalPaid.ToDouble();
            string type = shopSetting.member_point_type;

            switch (type)
            {
                case "level_price_point":
                    // An empty tier list earns nothing.
                    if (shopSetting.level_price_point?.Count == 0)
                    {
                        return decimal.Zero;
                    }

                    List<LevelPricePoint> sortedLevelPricePointByPricePerLevel = ObjectCopier.Clone<IList<LevelPricePoint>>(shopSetting.level_price_point)
                        .OrderByDescending(item => item.price_per_level).ToList();

                    // Tiers are sorted highest threshold first, so the first one at or below the
                    // paid amount is the highest reached; none reached earns nothing.
                    LevelPricePoint levelPricePoint = sortedLevelPricePointByPricePerLevel
                        .FirstOrDefault(item => item.price_per_level <= newTotalPaid);

                    if (levelPricePoint == null)
                    {
                        return decimal.Zero;
                    }
                    pricePerPoint = levelPricePoint.price_per_level;
                    pointPerPrice = levelPricePoint.point_per_level;
                    break;
                default:
                    pricePerPoint = shopSetting.get_price_per_point > 0 ? shopSetting.get_price_per_point : 1;
                    pointPerPrice = shopSetting.member_point_per_price > 0 ? shopSetting.member_point_per_price : 1;
                    break;
            }

            return Math.Floor(newTotalPaid.Divide(pricePerPoint)).Multiply(pointPerPrice);
        }

        /// <summary>
        /// Balance shown excludes pending points and is clamped at zero; earned points get a "+"
        /// when positive. Both labels are translated.
        /// </summary>
        private string GetTextNewPoint(decimal newPointValue, Member member)
        {
            if (member != null)
            {
                decimal pointTotal = Math.Round(member.point_value.Subtract(member.pending_point), 2, MidpointRounding.AwayFromZero);
                decimal pointNew = Math.Round(newPointValue, 2, MidpointRounding.AwayFromZero);

                string newPointToDisplay = pointNew > decimal.Zero ? string.Format("+{0:N0}", pointNew) : string.Format("{0}", pointNew);
                return string.Format("{0}: {1:N0} / {2} : {3}", "PointBalance".Translate(), Math.Max(decimal.Zero, pointTotal), "EarnPoint".Translate(), newPointToDisplay);
            }

            return "";
        }

        /// <summary>
        /// For each promotion, spreads its discount_max over the matched lines in proportion to
        /// price_include_vat × stock. VAT-bearing lines count in full; VAT-exempt lines are then
        /// clipped, as clones, to cover only qty_max minus the VAT-bearing quantity. Returns every
        /// promotion's lines in one list.
        /// </summary>
        private List<Product> GetProductsIncludeDiscountPromotion(List<DiscountExtra> discountPromotions)
        {
            List<Product> newProductList = new List<Product>();
            List<Product> products = new List<Product>();
            discountPromotions.ForEach(promotion =>
            {
                // The working list is replaced for each promotion, so shares are computed within
                // one promotion at a time.
                products = new List<Product>();
                double amountMax = promotion.qty_max;
                List<Product> inputProducts = promotion.inputProducts;
                double discountMax = promotion.discount_max;

                if (inputProducts == null)
                {
                    return;
                }

                List<Product> productsNotExcludeVAT = inputProducts.FindAll(product => product.exclude_vat == false);
                decimal totalAmountAllProducts = productsNotExcludeVAT.Aggregate(decimal.Zero, (pre, current) => pre.Addition(current.stock));
                productsNotExcludeVAT.ForEach(item =>
                {
                    products.Add(item);
                });

                List<Product> productsExcludeVAT = inputProducts.FindAll(product => product.exclude_vat == true);
                // With no VAT-bearing lines the exempt lines share the whole qty_max. Example:
                // qty_max 4, VAT lines total 3, exempt stock 5 leaves 1 for the exempt line.
                decimal amountNonVAT = totalAmountAllProducts.Equals(decimal.Zero) ? amountMax.ToDecimal() : amountMax.Subtract(totalAmountAllProducts);
                productsExcludeVAT.ForEach(item =>
                {
                    decimal amount = item.stock.ToDecimal() > amountNonVAT ? amountNonVAT : item.stock.ToDecimal();
                    Product product = ObjectCopier.Clone<Product>(item);
                    product.stock = amount.ToDouble();
                    amountNonVAT = amountNonVAT.Subtract(amount);
                    products.Add(product);
                });

                decimal allProductPrice = products.Aggregate(decimal.Zero, (decimal pre, Product current) =>
                {
                    return current.price_include_vat.Multiply(current.stock).Addition(pre);
                });

                products.ForEach(product =>
                {
                    decimal totalProductPriceIncludeVat = product.price_include_vat.Multiply(product.stock);
                    // Example: discount 30 over lines worth 200 and 100 gives 20 and 10.
                    decimal discountInclude = totalProductPriceIncludeVat.Multiply(discountMax).Divide(allProductPrice);
                    product.promotion_discount = discountInclude.ToDouble();
                });

                newProductList.AddRange(products);
            });
            return newProductList;
        }

        /// <summary>
        /// Splits the post-discount total into the VAT-exempt part (subTotal), the VAT-net part
        /// (subTotalExcludeVat) and VAT. Without registration or with avoid-VAT the whole total is
        /// the net part and VAT is zero. Exempt-only bills without service charge are wholly
        /// exempt, VAT-only bills wholly VAT-bearing, and mixed bills recompute each line and share
        /// bill-level discounts in proportion to keep the exempt share.
        /// </summary>
        public (decimal, decimal, decimal) GetNewSubTotalBill(RawSummaryReceipt raw, decimal serviceCharge, decimal totalPaid, decimal totalDiscountBill, decimal discountPointValue, List<DiscountExtra> discountPromotions, List<DiscountExtra> discountCoupons, bool isEnableAvoidVat)
        {
            Shop shopSetting = raw.ShopSetting;
            List<Product> orders = raw.Orders;
            Member member = raw.Member;
            Dictionary<string, string> relationPriceParentDict = raw.RelationPriceParentDict;
            Dictionary<string, List<RelationPriceProduct>> relationPriceDict = raw.RelationPriceDict;
            SolveNorettings solveNorettings = raw.SolveNorettings;

            bool isTaxExclusive = shopSetting.register_vat && !shopSetting.product_tax_inclusive && !isEnableAvoidVat; //สินค้าแบบ ExcludeVat
            if ((shopSetting.register_vat == false) || isEnableAvoidVat)
            {
                //noVAT Case
                return (subTotal: decimal.Zero, subTotalExcludeVat: totalPaid, vatValue: decimal.Zero);
            }

            // Only entries typed "coupon" count here; promotion discounts are handled per line
            // below.
            decimal totalDiscountCoupon = discountCoupons.ToList().Aggregate(decimal.Zero, (pre, promotion) => promotion.type.Equals("coupon") ? pre.Addition(promotion.discount_max) : pre);
            // Bill, point and coupon discounts are shared across lines in proportion to line
            // totals.
            decimal totalDiscount = totalDiscountBill.Addition(discountPointValue).Addition(totalDiscountCoupon);
            List<Product> baseOrders = orders;
            // These count lines, not quantities, and only decide which of the three branches runs.
            int stockExcludeVat = 0;
            int stockIncludeVat = 0;
            baseOrders.ForEach(product =>
            {
                if (product.exclude_vat)
                {
                    stockExcludeVat++;
                }
                else
                {
                    stockIncludeVat++;
                }
            });


            decimal subTotal = decimal.Zero; ;
            decimal subTotalExcludeVat = decimal.Zero; ;
            decimal vatValue = decimal.Zero;
            decimal vatRate = GetVatRate(shopSetting).Addition(1d);

            //Check Bug Addition ExclueVat
            if (stockExcludeVat > 0 && stockIncludeVat == 0 && serviceCharge == decimal.Zero)
            {
                subTotal = totalPaid;
            }
            else if (stockIncludeVat > 0 && stockExcludeVat == 0)
            {
                subTotalExcludeVat = totalPaid;
            }
            else
            {
                // Re-prices the promotion's cloned lines against the full order so their
                // price_include_vat is current before the discount is spread.
                discountPromotions.ForEach(promotion =>
                {
                    if (promotion.inputProducts != null)
                    {
                        promotion.inputProducts?.ForEach(item =>
                        {
                            HandleUpdateOrder(item, orders, member, solveNorettings, shopSetting, isTaxExclusive, relationPriceParentDict, relationPriceDict);
                        });
                    }
                });

                List<Product> promotionProducts = GetProductsIncludeDiscountPromotion(discountPromotions);
                List<Product> baseProducts = orders
                    .Select(product =>
                    {
                        // Matches promotion lines by _id, first occurrence; the matched line's
                        // share of the promotion is subtracted from its total.
                        int indexOfPromotionProduct = promotionProducts.FindIndex(item => item._id.Equals(product._id));
                        if (indexOfPromotionProduct > -1)
                        {
                            //กรณีมี product promotion
                            double promotionDiscount = promotionProducts[indexOfPromotionProduct].promotion_discount;
                            var productPrice = GetProductPrice(product, member, orders, solveNorettings.OrderPriceRoundingRule, solveNorettings.OrderPriceRoundingRuleValue, relationPriceParentDict, relationPriceDict);
                            // Same layout rule as in GetSummaryReceipt: with vat_layout 2 lines
                            // are priced without per-line VAT.
                            bool isExcludeVatBaseOrder = isTaxExclusive && shopSetting.vat_layout == 2 ? false : isTaxExclusive;
                            decimal productPriceIncludeVatDecimal = GetProductTotalPaid(productPrice, product, solveNorettings.OrderPriceRoundingRule, solveNorettings.OrderPriceRoundingRuleValue, shopSetting, isExcludeVatBaseOrder).Item1;
                            decimal productTotalPrice = productPriceIncludeVatDecimal.Subtract(promotionDiscount);
                            // The share is added to any promotion_discount the line already
                            // carries, on a clone so the order line stays unchanged.
                            decimal productDiscount = product.promotion_discount.Addition(promotionDiscount);

                            Product promotionProduct = ObjectCopier.Clone<Product>(product);
                            promotionProduct.total_price_include_discount = productTotalPrice.ToDouble();
                            promotionProduct.promotion_discount = productDiscount.ToDouble();
                            return promotionProduct;
                        }
                        else
                        {
                            var productPrice = GetProductPrice(product, member, orders, solveNorettings.OrderPriceRoundingRule, solveNorettings.OrderPriceRoundingRuleValue, relationPriceParentDict, relationPriceDict);
                            bool isExcludeVatBaseOrder = isTaxExclusive && shopSetting.vat_layout == 2 ? false : isTaxExclusive;
                            decimal intermediateTotalPrice = GetProductTotalPaid(productPrice, product, solveNorettings.OrderPriceRoundingRule, solveNorettings.OrderPriceRoundingRuleValue, shopSetting, isExcludeVatBaseOrder).Item1;
                            Product p = product.CreateDeepCopy();
                            p.total_price_include_discount = intermediateTotalPrice.ToDouble();
                            return p;
                        }
                    })
                    .ToList();

                // Sum of all line totals after promotions, used as the base for sharing the other
                // discounts.
                decimal totalProductPrice = baseProducts.Aggregate(decimal.Zero, (sum, p) => sum.Addition(p.total_price_include_discount));
                var intermediate = baseProducts.Aggregate(decimal.Zero, (pre, product) =>
                {
                    double totalPriceIncludeDiscount = product.total_price_include_discount;
                    bool excludeVat = product.exclude_vat;
                    // Each line takes a share in proportion to its total. Example: 30 of discount,
                    // a line of 100 in a bill of 300 takes 10. A zero sum gives every line no
                    // share.
                    decimal discountSubTotal = totalProductPrice > decimal.Zero ? totalDiscount.Multiply(product.total_price_include_discount).Divide(totalProductPrice) : decimal.Zero;
                    decimal subAmount = totalPriceIncludeDiscount.Subtract(discountSubTotal);

                    // Only VAT-exempt lines add up into subTotal; VAT-bearing lines are covered by
                    // the remainder below.
                    if (excludeVat)
                    {
                        pre = pre.Addition(subAmount);
                    }

                    return pre;
                });

                subTotal = intermediate;
            }

            decimal diff = decimal.Zero;
            // In the vat_layout 2 exclusive case, the VAT-net part is the total minus the exempt
            // part and VAT is added at the rate, rounded. Example: 200 at 7 percent gives 14.
            if (isTaxExclusive && shopSetting.vat_layout == 2)
            {
                int decimalPlaces = Utility.Instance.ShopCurrency.decimal_places;
                diff = totalPaid.Subtract(subTotal);
                subTotalExcludeVat = diff;
                vatValue = Math.Round(diff.Multiply(GetVatRate(shopSetting)).ToDouble(), decimalPlaces, MidpointRounding.AwayFromZero).ToDecimal();
            }
            else
            {
                // Otherwise the total is gross: the remainder is divided by (1 + rate), e.g. 107
                // gives 100, and VAT comes from GetVatForReceipt so it absorbs rounding.
                diff = totalPaid.Subtract(subTotal);
                subTotalExcludeVat = diff.Divide(vatRate);
                int decimalPlaces = Utility.Instance.ShopCurrency.decimal_places;
                vatValue = GetVatForReceipt(subTotal.ToDouble(), subTotalExcludeVat.ToDouble(), totalPaid.ToDouble(), decimalPlaces).ToDecimal();
            }

            return (subTotal, subTotalExcludeVat, vatValue);
        }

        /// <summary>
        /// vat_rate is stored as a percent, so 7 becomes 0.07; unregistered shops get 0, making
        /// callers' 1 + rate factor 1.
        /// </summary>
        private double GetVatRate(Shop shopSetting)
        {
            if (!shopSetting.register_vat)
            {
                return 0;
            }
            return shopSetting.vat_rate.Divide(100M).ToDouble();
        }

        /// <summary>
        /// For each active promotion inside its date and time window, clones the order lines whose
        /// trimmed code equals one of the promotion's input product codes and sums their stock.
        /// Each output level the quantity reaches is applied as many whole times as it fits, a
        /// remainder is filled through findMatchLevel, and the level giving the largest discount is
        /// kept. Promotions ending with no discount are left out.
        /// </summary>
        public List<DiscountExtra> GetDiscountPromotionList(List<Promotion> promotions, List<Product> orders)
        {

            List<DiscountExtra> discountExtraList = new List<DiscountExtra>();

            promotions.ForEach(promotion =>
            {
                if (promotion.status.Equals("active"))
                {
                    if (isInActivePromotionDuration(promotion) == false)
                    {
                        return;
                    }

                    decimal promotionalProductsQty = decimal.Zero;

                    DiscountExtra aPromotion = new DiscountExtra()
                    {
                        _id = promotion._id,
                        title = promotion.title,
                        start_date = promotion.start_date,
                        end_date = promotion.end_date,
                        inputProducts = new List<Product>()
                    };

                    // A line matching several input products is added, and counted, once per
                    // match.
                    orders.ToList().ForEach(item =>
                    {
                        if (promotion.inputProducts != null)
                        {
                            promotion.inputProducts.ToList().ForEach(pInPromotion =>
                            {
                                if (item.code.Trim().Equals(pInPromotion.code.Trim()))
                                {
                                    aPromotion.inputProducts.Add(ObjectCopier.Clone(item));
                                    promotionalProductsQty = promotionalProductsQty.Addition(item.stock);
                                };
                            });
                        }
                    });

                    promotion.outputDiscounts.ToList().ForEach(level =>
                    {
                        if (promotionalProductsQty >= level.qty.ToDecimal())
                        {
                            // A level with qty 0 is reached by any quantity and throws here, with
                            // a message naming the promotion, before the division below.
                            if (level.qty == 0)
                            {
                                throw new Exception("โปรโมชั่น " + promotion.title + " กรุณาระบุจำนวนสินค้าขั้นต่ำ 1 ชิ้นขึ้นไป");
                            }

                            // Example: quantity 7, level 3 for 10: applied twice for 20 covering
                            // 6, with 1 left; a level 1 for 4 then adds 4 through findMatchLevel,
                            // giving 24 for all 7.
                            decimal divider = Math.Floor(promotionalProductsQty.Divide(level.qty));
                            decimal promotionDiscount = level.discount.Multiply(divider);
                            decimal promotionQty = level.qty.Multiply(divider);
                            decimal rest = promotionalProductsQty.Modulus(level.qty);

                            if (rest != decimal.Zero)
                            {
                                var (restDiscount, restPromotionQty) = findMatchLevel(rest, promotion.outputDiscounts.ToList(), decimal.Zero, decimal.Zero);
                                promotionDiscount = promotionDiscount.Addition(restDiscount);
                                promotionQty = promotionQty.Addition(restPromotionQty);
                            }

                            // Only a larger discount replaces the current choice, so the first
                            // level in list order wins a tie.
                            if (promotionDiscount > aPromotion.discount_max.ToDecimal())
                            {
                                aPromotion.qty_max = promotionQty.ToDouble();
                                aPromotion.discount_max = promotionDiscount.ToDouble();
                                // qty 1 records a single application of the promotion as a whole.
                                aPromotion.qty = 1;
                            }
                        }
                    });

                    if (aPromotion.discount_max > 0)
                    {
                        discountExtraList.Add(aPromotion);
                    }
                }
            });
            return discountExtraList;
        }

        public bool isDateActive(int dayOfWeek, DayActive dayActive)
        {
            // Numbering follows .NET DayOfWeek, 0 being Sunday; any value outside 0–5 falls to
            // Saturday.
            switch (dayOfWeek)
            {
                case 0:
                    return dayActive.sun;
                case 1:
                    return dayActive.mon;
                case 2:
                    return dayActive.tue;
                case 3:
                    return dayActive.wed;
                case 4:
                    return dayActive.thu;
                case 5:
                    return dayActive.fri;
                default:
                    return dayActive.sat;
            }
        }

        public bool isTodayActive(DayActive dayActive)
        {
            // Same mapping as isDateActive, applied to today's local day.
            switch ((int)DateTime.Now.DayOfWeek)
            {
                case 0:
                    return dayActive.sun;
                case 1:
                    return dayActive.mon;
                case 2:
                    return dayActive.tue;
                case 3:
                    return dayActive.wed;
                case 4:
                    return dayActive.thu;
                case 5:
                    return dayActive.fri;
                default:
                    return dayActive.sat;
            }
        }

        /// <summary>
        /// Checks the date range and, only when days_active is set, also the daily window and
        /// weekday. Dates are read with DateTime.Parse, which follows the current culture and
        /// throws on text it cannot read; start_time and end_time must be "HH:mm".
        /// </summary>
        public bool isInActivePromotionDuration(Promotion promotion)
        {
            DateTime now = DateTime.Now;
            DateTime start = DateTime.Parse(promotion.start_date);
            DateTime end = DateTime.Parse(promotion.end_date);

            if (now < start || now > end)
            {
                return false;
            }

            if (promotion.days_active != null)
            {
                var timeStart = promotion.start_time.Split(':').ToList();
                var startHour = int.Parse(timeStart[0]);
                var startMinute = int.Parse(timeStart[1]);

                var startTime = new DateTime(now.Year, now.Month, now.Day, startHour, startMinute, 0);

                var timeEnd = promotion.end_time.Split(':').ToList();
                var endHour = int.Parse(timeEnd[0]);
                var endMinute = int.Parse(timeEnd[1]);

                // The end time keeps its whole minute by using second 59. Example: 09:00–17:30
                // accepts 17:30:45 but not 17:31:00.
                var endTime = new DateTime(now.Year, now.Month, now.Day, endHour, endMinute, 59);

                bool isDateTimeInStartEnd = now >= startTime && now <= endTime && isTodayActive(promotion.days_active);
                return isDateTimeInStartEnd;
            }

            return true;
        }

        /// <summary>
        /// qty is the leftover from the main level in GetDiscountPromotionList, and levels are
        /// tried in list order. The level with the largest total discount wins.
        /// </summary>
        private (decimal, decimal) findMatchLevel(decimal qty, List<PromotionDiscount> promotionLevels, decimal accDiscount, decimal promotionQty)
        {
            // Each level that fits is applied as many whole times as possible, the remainder is
            // recursed with the accumulated totals, and the best total over all branches comes
            // back; when no level fits, the incoming totals return unchanged. Example: 5 left,
            // levels 3→10 and 2→6: via 3 gives 10, then 2 left gives 16; via 2 gives 12 with 1
            // left; the result is 16 for quantity 5.
            decimal bestDiscount = accDiscount;
            decimal bestQty = promotionQty;
            promotionLevels.ForEach(level =>
            {
                if (qty >= level.qty.ToDecimal())
                {
                    decimal divider = Math.Floor(qty.Divide(level.qty));
                    decimal levelDiscount = level.discount.Multiply(divider).Addition(accDiscount);
                    decimal levelQty = level.qty.Multiply(divider).Addition(promotionQty);
                    decimal rest = qty.Modulus(level.qty);
                    if (rest != decimal.Zero)
                    {
                        (levelDiscount, levelQty) = findMatchLevel(rest, promotionLevels, levelDiscount, levelQty);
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

        private decimal GetTotalDiscountPromotion(List<DiscountExtra> discountPromotions)
        {
            // Sums discount_max over every promotion entry.
            return discountPromotions.Aggregate(decimal.Zero, (sum, current) =>
            {
                return sum.Addition(current.discount_max);
            });
        }

        private decimal GetTotalDiscountCoupon(List<DiscountExtra> discountCoupons)
        {
            // Same sum for coupons; used before and after capping.
            return discountCoupons.Aggregate(decimal.Zero, (sum, current) =>
            {
                return sum.Addition(current.discount_max);
            });
        }

        /// <summary>
        /// Coupons pass unchanged when total minus promotions minus coupons stays at or above zero;
        /// otherwise they are capped to the amount left after promotions, never below zero.
        /// Example: total 100, promotions 30, coupons 90 are capped to 70.
        /// </summary>
        public (List<DiscountExtra>, decimal) CapCouponDiscountToSalePrice(List<DiscountExtra> couponList, decimal totalPriceIncludeDiscount, decimal totalDiscountPromotion, List<Promotion> promotions)
        {
            decimal beforeCapTotalDiscountCoupon = GetTotalDiscountCoupon(couponList);
            if (totalPriceIncludeDiscount.Subtract(totalDiscountPromotion).Subtract(beforeCapTotalDiscountCoupon) >= decimal.Zero)
            {
                return (couponList, beforeCapTotalDiscountCoupon);
            }

            decimal intermediateMaxTotal = Math.Max(decimal.Zero, totalPriceIncludeDiscount.Subtract(totalDiscountPromotion));
            var capCoupon = CapDiscountCouponList(couponList, intermediateMaxTotal, promotions);
            return (capCoupon, GetTotalDiscountCoupon(capCoupon));
        }

		/// <summary>
		/// Per-unit value comes from the matching promotion's first output level when there is one,
		/// otherwise from discount_max / qty, otherwise zero.
		/// </summary>
		private decimal GetCouponPerUnit(DiscountExtra coupon, List<Promotion> promotions)
		{
			Promotion promo = promotions?.FirstOrDefault(p => p._id.Equals(coupon._id));
			if (promo != null && promo.outputDiscounts != null && promo.outputDiscounts.Count > 0)
			{
				return promo.outputDiscounts[0].discount.ToDecimal();
			}
			if (coupon.qty > 0)
			{
				return coupon.discount_max.ToDecimal().Divide(coupon.qty);
			}
			return decimal.Zero;
		}

		/// <summary>
		/// Works on a deep clone so the caller's coupons are left as they were. The overflow is
		/// removed from the last coupon backward: coupons no larger than the remaining overflow are
		/// dropped, and the first larger one is reduced by what remains. Example: coupons 50 and 40
		/// with a cap of 70 leave overflow 20, so the last coupon becomes 20.
		/// </summary>
		public List<DiscountExtra> CapDiscountCouponList(List<DiscountExtra> couponList, decimal maxTotal, List<Promotion> promotions)
        {
            // Recreate the List<DiscountExtra> couponList with each element deep cloned
            List<DiscountExtra> capCouponList = ObjectCopier.Clone(couponList);

            decimal totalDiscountCouponExCap = capCouponList.Aggregate(decimal.Zero, (sum, c) => sum.Addition(c.discount_max));

            decimal overflow = totalDiscountCouponExCap.Subtract(maxTotal);
            if (overflow <= decimal.Zero)
            {
                return capCouponList;
            }

            for (int i = capCouponList.Count - 1; i >= 0 && overflow > decimal.Zero; i--)
            {
                decimal couponTotalDiscount = capCouponList[i].discount_max.ToDecimal();

                if (couponTotalDiscount <= overflow)
                {
                    overflow = overflow.Subtract(couponTotalDiscount);

                    capCouponList.RemoveAt(i);
                }
                else
                {
                    decimal adjustedTotalDiscount = couponTotalDiscount.Subtract(overflow);
                    decimal couponPerUnit = GetCouponPerUnit(capCouponList[i], promotions);
                    if (couponPerUnit > decimal.Zero)
                    {
                        // A partial unit counts as a whole coupon: 25 at 20 per unit gives qty 2.
                        // With no per-unit value only the amount changes.
                        decimal adjustedQty = Math.Ceiling(adjustedTotalDiscount.Divide(couponPerUnit));
                        capCouponList[i].qty = adjustedQty.ToDouble();
                        capCouponList[i].qty_max = capCouponList[i].qty;
                    }

                    capCouponList[i].discount_max = adjustedTotalDiscount.ToDouble();
                    overflow = decimal.Zero;
                }
            }

            return capCouponList;
        }

        /// <summary>
        /// Clamps points to the balance (point_value minus pending), converts them at
        /// exchange_price / exchange_point per point, and if their value passes the remaining total
        /// uses the total instead with the point count rounded up. Example: 10 points per currency
        /// unit gives 0.1; 35 left and 500 points requested give 350 points and a discount of 35.
        /// </summary>
        private SummaryMemberPoint GetSummaryMemberPoint(decimal totalPriceIncludeDiscountForMemberPoint, decimal usePointValue, Shop shopSetting, Member member, SolveNorettings settings)
        {
            decimal originalUsePointValue = usePointValue;

            decimal exchangePointRatio = shopSetting.exchange_price.Divide(shopSetting.exchange_point);
            decimal pointAvaiable = member.point_value.Subtract(member.pending_point);
            if (originalUsePointValue > pointAvaiable)
            {
                originalUsePointValue = pointAvaiable;
            }

            decimal pointDiscountPrice = originalUsePointValue.Multiply(exchangePointRatio);
            if (pointDiscountPrice > totalPriceIncludeDiscountForMemberPoint)
            {
                originalUsePointValue = Math.Ceiling(totalPriceIncludeDiscountForMemberPoint.Divide(exchangePointRatio));
                pointDiscountPrice = totalPriceIncludeDiscountForMemberPoint;
            }

            decimal totalPriceIncludeAmountBasePrice = totalPriceIncludeDiscountForMemberPoint;
            // The point discount is rounded like a bill discount against the remaining total; a
            // result of zero or less clears both points and discount.
            pointDiscountPrice = Utility.Instance.AdjustBillDiscountRounding(pointDiscountPrice, totalPriceIncludeAmountBasePrice, settings.RoundingRule);

            if (pointDiscountPrice <= decimal.Zero)
            {
                originalUsePointValue = decimal.Zero;
                pointDiscountPrice = decimal.Zero;
            }

            SummaryMemberPoint summaryMemberPoint = new SummaryMemberPoint()
            {
                UsePointValue = originalUsePointValue,
                DiscountPointValue = pointDiscountPrice
            };

            return summaryMemberPoint;
        }

        /// <summary>
        /// Filters lines to the printer's categories. Null, empty, or a single "all" entry keeps
        /// every line; otherwise a line is kept when its category _id is in the list. Any
        /// exception, such as a line without a category, returns an empty list.
        /// </summary>
        public List<Product> GetCategorizedOrders(List<Product> orders, List<Category> categorizedPrintings)
        {
            try
            {
                if (categorizedPrintings == null)
                {
                    return orders;
                }
                else
                {
                    if (categorizedPrintings?.Count == 0 || (categorizedPrintings?.Count < 2 && categorizedPrintings[0]._id.Equals("all")))
                    {
                        return orders;
                    }
                    return orders.Where(order =>
                    {
                        int isContainOrder = categorizedPrintings.FindIndex(cat => cat._id.Equals(order.category._id));
                        return isContainOrder != -1 ? true : false;
                    }).ToList();
                }
            }
            catch (Exception)
            {
                return new List<Product>();
            }
        }

        /// <summary>
        /// Maps each category id to the ids of its direct children. Every listed category gets an
        /// entry, and so does any parent id referenced but not listed.
        /// </summary>
        public Dictionary<string, List<string>> MapTreeIds(List<Category> categories)
        {
            Dictionary<string, List<string>> categoryDict = new Dictionary<string, List<string>>();
            for (int i = 0; i < categories.Count; i++)
            {
                Category category = categories[i];
                if (!categoryDict.ContainsKey(category._id))
                {
                    categoryDict.Add(category._id, new List<string>());
                }

                if (!string.IsNullOrWhiteSpace(category.parent_id))
                {
                    if (!categoryDict.ContainsKey(category.parent_id))
                    {
                        categoryDict.Add(category.parent_id, new List<string>());
                    }
                    categoryDict[category.parent_id].Add(category._id);
                }
            }
            return categoryDict;
        }

        /// <summary>
        /// Same parent-to-children map as MapTreeIds, holding the Category objects instead of ids.
        /// </summary>
        public Dictionary<string, List<Category>> MapTreeData(List<Category> categories)
        {
            Dictionary<string, List<Category>> categoryDict = new Dictionary<string, List<Category>>();
            for (int i = 0; i < categories.Count; i++)
            {
                Category category = categories[i];
                if (!categoryDict.ContainsKey(category._id))
                {
                    categoryDict.Add(category._id, new List<Category>());
                }

                if (!string.IsNullOrWhiteSpace(category.parent_id))
                {
                    if (!categoryDict.ContainsKey(category.parent_id))
                    {
                        categoryDict.Add(category.parent_id, new List<Category>());
                    }
                    categoryDict[category.parent_id].Add(category);
                }
            }
            return categoryDict;
        }

        private bool isVisible(Category category, string type)
        {
            // A null category or blank type counts as untyped, which is visible under every filter
            // except "internal".
            string categoryType = category != null && !string.IsNullOrWhiteSpace(category.type) ? category.type : "";
            switch (type)
            {
                case "hidden_in_sell_shop":
                    // The sell and buy filters hide their own hidden type plus internal
                    // categories; the "internal" filter shows only internal ones; any other filter
                    // shows everything.
                    return !categoryType.Equals("hidden_in_sell_shop") && !categoryType.Equals("internal") ? true : false;
                case "hidden_in_buy_shop":
                    return !categoryType.Equals("hidden_in_buy_shop") && !categoryType.Equals("internal") ? true : false;
                case "internal":
                    return categoryType.Equals("internal") ? true : false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Walks each root breadth-first; a child is kept only when it and its parent are both
        /// visible, so hiding a category hides its whole subtree, even children that would pass on
        /// their own. The child lists from MapTreeData are used up as work queues. Any exception,
        /// such as a root id listed twice, returns the input list unfiltered.
        /// </summary>
        public List<Category> GetCategoryExcludeFilterType(List<Category> categories, string type)
        {
            try
            {
                Dictionary<string, List<Category>> categoryDict = MapTreeData(categories);
                List<Category> result = new List<Category>();
                Dictionary<string, bool> action = new Dictionary<string, bool>();
                for (int i = 0; i < categories.Count; i++)
                {
                    Category category = categories[i];
                    if (string.IsNullOrWhiteSpace(category.parent_id))
                    {
                        action.Add(category._id, isVisible(category, type));
                        if (action[category._id])
                        {
                            result.Add(category);
                        }

                        List<Category> children = categoryDict[category._id];
                        while (children.Count > 0)
                        {
                            var node = children[0];
                            children.RemoveAt(0);

                            action[node._id] = isVisible(node, type) && action[node.parent_id];
                            if (action[node._id])
                            {
                                result.Add(node);
                            }

                            children.AddRange(categoryDict[node._id]);
                        }
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return categories;
            }
        }

        /// <summary>
        /// Returns the parent id followed by all descendant ids in breadth-first order; an unknown
        /// parent gives an empty list. The lists stored in categoryDict serve as the work queue and
        /// are emptied, so the dictionary's child lists are gone after a call.
        /// </summary>
        public List<string> GetChildrenCategoryIds(Dictionary<string, List<string>> categoryDict, string parentId)
        {
            if (!categoryDict.ContainsKey(parentId))
            {
                return new List<string>();
            }

            List<string> subSets = categoryDict[parentId];
            List<string> result = new List<string>() { parentId };

            while (subSets.Count > 0)
            {
                var node = subSets[0];
                subSets.RemoveAt(0);

                result.Add(node);

                subSets.AddRange(categoryDict[node]);
            }
            return result;
        }

        /// <summary>
        /// Merges newly sent lines into the paused sale's stored list and returns it. A line found
        /// by FindIndexOrder adds its stock to the stored line, negative stock reducing it, and a
        /// stored line at zero or below is dropped. Unmatched lines are appended, except that with
        /// a buffet promotion selected a priced line goes after the leading priced lines.
        /// </summary>
        public List<Product> GetNewOrderPauseSaleForClientDevice(List<Product> newOrderList, PauseSale newPauseSale)
        {
            var pauseSaleProducts = newPauseSale.product_list;
            List<Product> orderPauseSaleList = Utility.Instance.DeserializeObjectList<Product>(pauseSaleProducts);
            newOrderList.ForEach(newOrder =>
            {
                // Negative stock marks a removal; the flag is set before the stock is made
                // positive at the end.
                newOrder.is_text_decoration = newOrder.stock < 0;
                int index = Utility.Instance.FindIndexOrder(newOrder, orderPauseSaleList);
                if (index > -1)
                {
                    newOrder.order_id = orderPauseSaleList[index].order_id;
                    orderPauseSaleList[index].stock = orderPauseSaleList[index].stock.ToDecimal().Addition(newOrder.stock).ToDouble();
                    if (orderPauseSaleList[index].attribute_status)
                    {
                        if (orderPauseSaleList[index].sku_list?.Count > 0)
                        {
                            // The first SKU's stock is kept equal to the line's stock.
                            orderPauseSaleList[index].sku_list[0].stock = orderPauseSaleList[index].stock;
                        }
                    }

                    if (orderPauseSaleList[index].stock <= 0)
                    {
                        orderPauseSaleList.RemoveAt(index);
                    }
                }
                else
                {
                    var joiningBuffetProductId = newPauseSale.selected_buffet_promotion_id;
                    if (joiningBuffetProductId == null)
                    {
                        orderPauseSaleList.Add(newOrder);
                    }
                    else
                    {
                        if (newOrder.price > 0)
                        {
                            // Inserts before the first line priced at zero or below, or at the end
                            // when none is. Example: stored prices 50, 30, 0, 0 put a new priced
                            // line at index 2.
                            int insertAtIndex = 0;
                            for (var i = 0; i < orderPauseSaleList.Count; i++)
                            {
                                if (orderPauseSaleList[i].price <= 0)
                                {
                                    insertAtIndex = i;
                                    break;
                                }
                                else
                                {
                                    insertAtIndex = i + 1;
                                }
                            }
                            orderPauseSaleList.Insert(insertAtIndex, newOrder);
                        }
                        else
                        {
                            orderPauseSaleList.Add(newOrder);
                        }

                    }
                }
                // The new line keeps its order_id and decoration flag but shows a positive
                // quantity and joined notes.
                newOrder.stock = Math.Abs(newOrder.stock);
                newOrder.note_display = string.Join(", ", newOrder.note_in_order);
            });

            return orderPauseSaleList;
        }

        /// <summary>
        /// Produces the changes between the paused list and the new list: new lines (decoration
        /// false), removed lines (decoration true), and for lines in both a clone carrying the
        /// stock difference flagged as addition or removal. Equality is decided by ProductComparer.
        /// Items from both input lists are flagged in place rather than copied.
        /// </summary>
        public List<Product> GetDifferentOrderPauseSale(List<Product> newOrderList, List<Product> orderPauseSaleList)
        {
            List<Product> orderUpdateList = new List<Product>();
            if (newOrderList?.Count > 0)
            {
                var newOrders = newOrderList.Except(orderPauseSaleList, new ProductComparer())
                .ToList();
                var addedOrder = newOrders.Select(item =>
                {
                    item.is_text_decoration = false;
                    return item;
                })
                .ToList();

                var intersectOrder = orderPauseSaleList.Intersect(newOrderList, new ProductComparer())
                .ToList();

                var deleteOrder = orderPauseSaleList.Except(newOrderList, new ProductComparer())
                .ToList();

                var deletedOrder = deleteOrder.Select(item =>
                {
                    item.is_text_decoration = true;
                    return item;
                })
                .ToList();

                orderUpdateList.AddRange(addedOrder);
                orderUpdateList.AddRange(deletedOrder);

                intersectOrder.ForEach(currentItem =>
                {
                    int index = Utility.Instance.FindIndexOrder(currentItem, newOrderList);
                    if (index > -1)
                    {
                        // The paused line's order_id is written onto the matching new line so
                        // later saves keep the same id.
                        newOrderList[index].order_id = currentItem.order_id;
                        Product newOrder = ObjectCopier.Clone<Product>(newOrderList[index]);
                        // Example: paused 3 and new 5 give a clone with stock 2 and decoration
                        // false; paused 5 and new 3 give 2 with decoration true; equal stock adds
                        // nothing.
                        decimal different = Math.Abs(newOrder.stock.Subtract(currentItem.stock));
                        if (newOrder.stock > currentItem.stock)
                        {
                            newOrder.stock = different.ToDouble();
                            newOrder.is_text_decoration = false;
                            if (newOrder.attribute_status)
                            {
                                if (newOrder.sku_list?.Count > 0)
                                {
                                    newOrder.sku_list[0].stock = newOrder.stock;
                                }
                            }
                            orderUpdateList.Add(newOrder);
                        }
                        else if (newOrder.stock < currentItem.stock)
                        {
                            newOrder.stock = different.ToDouble();
                            newOrder.is_text_decoration = true;
                            if (newOrder.attribute_status)
                            {
                                if (newOrder.sku_list?.Count > 0)
                                {
                                    newOrder.sku_list[0].stock = newOrder.stock;
                                }
                            }
                            orderUpdateList.Add(newOrder);
                        }
                    }
                });
            }
            else
            {
                // An empty or null new list means everything paused was removed, so every paused
                // line is flagged as removed.
                orderUpdateList = orderPauseSaleList.Select(order =>
                {
                    order.is_text_decoration = true;
                    return order;
                }).ToList();
            }
            return orderUpdateList;
        }

        /// <summary>
        /// Serials are compared with spaces removed and lowercased, while code is compared as
        /// given, so callers pass it normalised. No match returns a null product with an empty
        /// SerialNumber.
        /// </summary>
        public (Product product, SerialNumber serialNumber) FindProductSerialNumber(List<Product> products, string code)
        {
            var serialNumber = new SerialNumber();
            Product product = products.Where(p =>
            {
                SerialNumber findSN = p.serial_numbers?.Where(s =>
                {
                    string serial = s.serial_number.Replace(" ", "").ToLower();
                    return serial.Equals(code);
                })
                .FirstOrDefault();
                if (findSN != null)
                {
                    serialNumber = findSN;
                }
                return findSN != null ? true : false;
            })
            .FirstOrDefault();
            return (product: product, serialNumber: serialNumber);
        }

        public (Product product, ProductSKUList productSKU) FindProductSKUBarcode(List<Product> products, List<ProductSKUList> productSKUShops, string barcode)
        {
            if (productSKUShops == null)
            {
                return (null, null);
            }

            // Barcodes compare case-insensitively and the first match wins; the product is then
            // found by the SKU's product_id and may be null even when the SKU is found.
            ProductSKUList productSKUShop = productSKUShops
                .Where(skuShop => skuShop.barcode_code.ValueOrDefault().ToLower().Equals(barcode.ToLower()))
                .FirstOrDefault();
            string productId = productSKUShop?.product_id;
            Product findProduct = productSKUShop == null ? null : products
                .Where(product => product._id.Equals(productId))
                .FirstOrDefault();
            return (findProduct, productSKUShop);
        }

        /// <summary>
        /// Thermal and GSv0 printers use fixed widths (360 for 58mm, 720 otherwise) with size
        /// offsets applied one-to-one or doubled; other printers take the width from
        /// PrintScaleAllDevice and halve the offsets. Every font size has a floor of 1. Example:
        /// thermal 80mm with OrderFontSize 3 gives 34 + 6 = 40.
        /// </summary>
        public ReceiptTemplate GetReceiptTemplate(Printer printer, Shop shopSetting)
        {
            int receiptWidth;
            double receiptFontSize, receiptSummaryFontSize, headerFontSize, subHeaderFontSize, orderFontSize, summaryFontSize, grandTotalFontSize, footerFontSize, receiptWidthStock, fontSizeScale, scaleCheckBox;

            if (printer.PrinterType == (int)Model.Enum.PrinterType.Thermal || printer.PrinterType == (int)Model.Enum.PrinterType.GSv0)
            {
                if (printer.PrintWidth == (int)Model.Enum.PrintWidth._58mm)
                {
                    receiptWidth = 360;
                    receiptFontSize = Math.Max(1, 19);
                    receiptSummaryFontSize = Math.Max(1, 25);
                    headerFontSize = Math.Max(1, 19 + printer.HeaderFontSize);
                    subHeaderFontSize = Math.Max(1, 19 + printer.SubHeaderFontSize);
                    orderFontSize = Math.Max(1, 19 + printer.OrderFontSize);
                    summaryFontSize = Math.Max(1, 19 + printer.SummaryFontSize);
                    grandTotalFontSize = Math.Max(1, 25 + printer.SummaryFontSize);
                    footerFontSize = Math.Max(1, 19 + printer.FooterFontSize);
                    receiptWidthStock = 33;
                    scaleCheckBox = 2;
                }
                else
                {
                    receiptWidth = 720;
                    receiptFontSize = Math.Max(1, 34);
                    receiptSummaryFontSize = Math.Max(1, 40);
                    headerFontSize = Math.Max(1, 34 + (printer.HeaderFontSize * 2));
                    subHeaderFontSize = Math.Max(1, 34 + (printer.SubHeaderFontSize * 2));
                    orderFontSize = Math.Max(1, 34 + (printer.OrderFontSize * 2));
                    summaryFontSize = Math.Max(1, 34 + (printer.SummaryFontSize * 2));
                    grandTotalFontSize = Math.Max(1, 40 + (printer.SummaryFontSize * 2));
                    footerFontSize = Math.Max(1, 34 + (printer.FooterFontSize * 2));
                    receiptWidthStock = 58;
                    scaleCheckBox = 2.5;
                }
            }
            else
            {
                if (printer.PrintWidth == (int)Model.Enum.PrintWidth._58mm)
                {
                    receiptFontSize = Math.Max(1, 10);
                    receiptSummaryFontSize = Math.Max(1, 15);
                    headerFontSize = Math.Max(1, 10 + (printer.HeaderFontSize / 2d));
                    subHeaderFontSize = Math.Max(1, 10 + (printer.SubHeaderFontSize / 2d));
                    orderFontSize = Math.Max(1, 10 + (printer.OrderFontSize / 2d));
                    summaryFontSize = Math.Max(1, 10 + (printer.SummaryFontSize / 2d));
                    grandTotalFontSize = Math.Max(1, 15 + (printer.SummaryFontSize / 2d));
                    footerFontSize = Math.Max(1, 10 + (printer.FooterFontSize / 2d));
                    receiptWidthStock = 16;
                    scaleCheckBox = 1;
                }
                else
                {
                    receiptFontSize = Math.Max(1, 13);
                    receiptSummaryFontSize = Math.Max(1, 19);
                    headerFontSize = Math.Max(1, 13 + (printer.HeaderFontSize / 2d));
                    subHeaderFontSize = Math.Max(1, 13 + (printer.SubHeaderFontSize / 2d));
                    orderFontSize = Math.Max(1, 13 + (printer.OrderFontSize / 2d));
                    summaryFontSize = Math.Max(1, 13 + (printer.SummaryFontSize / 2d));
                    grandTotalFontSize = Math.Max(1, 19 + (printer.SummaryFontSize / 2d));
                    footerFontSize = Math.Max(1, 13 + (printer.FooterFontSize / 2d));
                    receiptWidthStock = 21;
                    scaleCheckBox = 1.5;
                }

                // The width is parsed from text, so a non-numeric setting throws here.
                receiptWidth = int.Parse(printer.PrintScaleAllDevice);
            }

            fontSizeScale = printer.FontSizeScale;
            // FontSizeScale applies only to the base and summary sizes and the stock column width,
            // not to the per-section sizes above.
            receiptFontSize = Math.Max(1, receiptFontSize * fontSizeScale);
            receiptSummaryFontSize = Math.Max(1, receiptSummaryFontSize * fontSizeScale);
            receiptWidthStock = receiptWidthStock * fontSizeScale;

            // HeaderImageSize is a percent of the receipt width, with 0 meaning 100; 50 on a 720
            // width gives 360.
            double headerImageSize = printer.HeaderImageSize == 0 ? 100 : printer.HeaderImageSize;

            // Without shop settings the layout defaults to 1.
            int vatLayout = shopSetting != null ? shopSetting.vat_layout : 1;

            ReceiptTemplate receiptTemplate = new ReceiptTemplate()
            {
                CategorizedPrintings = printer.SpecificPrintingCatelgoies,
                ReceiptWidth = receiptWidth,
                HeaderImageSize = Convert.ToDouble(receiptWidth) * (headerImageSize / 100),
                PrinterName = printer.PrinterName,
                PrinterType = printer.PrinterType,
                PrintWidth = printer.PrintWidth,
                ReceiptFontSize = receiptFontSize,
                isEnableNameMultipleLine = printer.isEnableNameMultipleLine,
                WhiteSpaceFooterReceipt = printer.WhiteSpaceFooterReceipt,
                WhiteSpaceHeaderReceipt = printer.WhiteSpaceHeaderReceipt,
                FontWeight = printer.FontWeight,
                ToppingLayout = printer.ToppingLayout,
                isEnablePricePerUnit = printer.isEnablePricePerUnit,
                isEnableDiscountPerUnit = printer.isEnableDiscountPerUnit,
                isShowProductCode = printer.isShowProductCode,
                isShowCopiedText = printer.isShowCopiedText,
                isShowNumberCopiedText = printer.isShowNumberCopiedText,
                ReceiptSummaryFontSize = receiptSummaryFontSize,
                ReceiptSize = printer.ReceiptSize,
                HeaderFontSize = headerFontSize,
                SubHeaderFontSize = subHeaderFontSize,
                OrderFontSize = orderFontSize,
                SummaryFontSize = summaryFontSize,
                GrandTotalFontSize = grandTotalFontSize,
                FooterFontSize = footerFontSize,
                ReceiptWidthStock = receiptWidthStock,
                ScaleCheckbox = scaleCheckBox,
                PrintPauseSaleFirstPosition = printer.PrintPauseSaleFirstPosition,
                VatLayout = vatLayout,
                isEnableShopName = printer.isEnableShopName,
                isEnableNoteBill = printer.isEnableNoteBill,
                isEnableReceiptNoteRestaurant = printer.isEnableReceiptNoteRestaurant,
                isEnableReceiptShopNameRestaurant = printer.isEnableReceiptShopNameRestaurant,
                isShowBarcodeInOrderReceipt = printer.isShowBarcodeInOrderReceipt,
                isShowAbbreviateMemberName = printer.isShowAbbreviateMemberName,
                isShowOrderDivider = printer.isShowOrderDivider,
            };
            return receiptTemplate;
        }

        public List<ShoppingCartError> CheckSerialError(List<Product> orderProductList)
        {
            // Flags serial-tracked lines holding more than one serial number; the error message is
            // left empty.
            List<ShoppingCartError> errors = new List<ShoppingCartError>();
            orderProductList.ForEach(order =>
            {
                if (order.status_serial_number)
                {
                    if (order.serial_numbers?.Count > 1)
                    {
                        errors.Add(new ShoppingCartError
                        {
                            product = order,
                            message = ""
                        });
                    }
                }
            });
            return errors;
        }

        public TaxInvoice GetTaxInvoice(TransactionData transaction)
        {
            // Builds an unpaid, credit tax invoice for the transaction's buyer, marking it as
            // created from source 1.
            var taxinvoice = new TaxInvoice()
            {
                status = transaction.segment_detail_type.member_type,
                member = transaction.buyer_detail._id,
                member_detail = transaction.buyer_detail,
                transaction = transaction,
                paid = false,
                sell_on_credit = true,
                note = transaction.comment,
                create_from = 1,
            };
            return taxinvoice;
        }

        public DeliveryInvoice GetDeliveryInvoice(TransactionData transaction)
        {
            // Same buyer and transaction fields as the tax invoice, with an empty reference id.
            var deliveryInvoice = new DeliveryInvoice()
            {
                reference_id = "",
                status = transaction.segment_detail_type.member_type,
                member = transaction.buyer_detail._id,
                member_detail = transaction.buyer_detail,
                transaction = transaction,
                create_from = 1,
                note = transaction.comment,
            };
            return deliveryInvoice;
        }

        public int FindIndexBaseProducts(List<Product> products, string code)
        {
            // A product's code is trimmed and lowercased; its barcode counts only for
            // barcode_input_type 2, with spaces removed. code itself is compared as given, so
            // callers pass it lowercased. Returns −1 when nothing matches.
            return products.FindIndex(prod =>
            {
                string itemCode = prod.code.Trim().ToLower();
                bool isCode = itemCode.Equals(code);
                bool isBarcode = false;
                if (prod.barcode_input_type == 2)
                {
                    if (!string.IsNullOrWhiteSpace(prod.barcode_code))
                    {
                        string barcode = prod.barcode_code.Replace(" ", "");
                        isBarcode = barcode.ToLower().Equals(code);
                    }
                }
                return isCode || isBarcode;
            });
        }

        public List<ShoppingCartError> ValidateOrderEcommerceToCart(List<Product> baseProductList, ShoppingCart shoppingCart)
        {
            var shoppingCartList = shoppingCart.order_list;
            List<ShoppingCartError> errorProducts = new List<ShoppingCartError>();
            // Each cart line is checked by _id against the shop's products: a missing product gets
            // one message and a product with less stock than ordered gets another.
            shoppingCartList.ToList().ForEach(order =>
            {
                //Same Product
                int index = baseProductList.FindIndex(item => item._id.Equals(order._id));
                if (index > -1)
                {
                    Product baseProduct = baseProductList[index];
                    //Eneough Product In Stock
                    if (baseProduct.stock < order.stock)
                    {
                        //Not Eneough Product
                        errorProducts.Add(new ShoppingCartError()
                        {
                            product = order,
                            message = "จำนวนสินค้าไม่เพียงพอ"
                        });
                    }
                }
                else
                {
                    errorProducts.Add(new ShoppingCartError()
                    {
                        product = order,
                        message = "ไม่พบสินค้า"
                    });
                }
            });
            return errorProducts;
        }

        public InfoResponseMQTTList<PauseSale> GetPauseSaleDataForMQTT(List<PauseSale> pauseSales, List<int> from, List<int> to, string deviceName, string dbname)
        {
            // Wraps paused sales in a success message for the sending and receiving device
            // numbers, with a fresh ticket id and the app version.
            string ticketID = Utility.Instance.GetTicketID();
            InfoResponseMQTTList<PauseSale> topic = new InfoResponseMQTTList<PauseSale>()
            {
                _id = "",
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = deviceName,
                data = pauseSales,
                from = from,
                to = to,
                dbname = dbname,
                message = "",
                ticket_id = ticketID,
            };
            return topic;
        }

        public RawSummaryReceipt GetRawSummaryReceipt(PauseSale pauseSaleTo, List<Product> productToList, List<Promotion> promotionList, List<DiscountExtra> discountCoupons, SolveNorettings settings, Shop shopSetting, bool isSplitBill, Dictionary<string, string> relationPriceParentDict, Dictionary<string, List<RelationPriceProduct>> relationPriceDict, List<MerchantFeeData> merchantFeeList, MerchantFeeData merchantFee)
        {
            // A split bill drops point usage and a fixed bill discount, while a percent bill
            // discount is kept so it applies to each part. Service charge counts as in use when
            // the stored total is positive.
            var rawSummaryReceipt = new RawSummaryReceipt()
            {
                Promotions = promotionList,
                DiscountCoupons = discountCoupons,
                SolveNorettings = settings,
                ShopSetting = shopSetting,
                Member = Utility.Instance.DeserializeObject<Member>(pauseSaleTo.member),
                Orders = productToList,
                UsePointValue = isSplitBill ? 0 : pauseSaleTo.use_point_value,
                DiscountPointValue = isSplitBill ? 0 : pauseSaleTo.discount_point,
                DiscountBillType = pauseSaleTo.discount_type,
                DiscountBillValue = isSplitBill && pauseSaleTo.discount_type == 1 ? 0 : pauseSaleTo.discount_rate,
                isUseServiceCharge = pauseSaleTo.service_charge_total > 0,
                isEnableAvoidVat = pauseSaleTo.enable_avoid_vat,
                RelationPriceParentDict = relationPriceParentDict,
                RelationPriceDict = relationPriceDict,
				MerchantFeeList = merchantFeeList,
				MerchantFee = merchantFee,
			};
            return rawSummaryReceipt;
        }

        /// <summary>
        /// Rebuilds coupons from the _id and qty pairs saved by GetNewPauseSale. Only active
        /// promotions inside their window contribute; each coupon's value is qty times the first
        /// output level's discount. The rebuilt coupons and id mappings are appended to the lists
        /// passed in, and each promotion's limited_balance is lowered by the quantity.
        /// </summary>
        public void HandleRestoreDiscountCoupon(string rawDiscountCoupon, List<Promotion> promotionList, List<DiscountExtra> discountCouponList, Dictionary<string, string> promotionCouponDicts)
        {
            var discountCouponPS = Utility.Instance.DeserializeObjectList<DiscountExtraPauseSale>(rawDiscountCoupon);
            discountCouponPS.ForEach(coupon =>
            {
                int indexPromotion = promotionList.FindIndex(item => item._id.Equals(coupon._id));
                if (indexPromotion > -1)
                {
                    Promotion p = promotionList[indexPromotion];
                    if (p.status.Equals("active"))
                    {
                        //เพิ่มการเช็ควัน ว่าอยู่ในเวลาของ Promotion
                        if (isInActivePromotionDuration(p) == false)
                        {
                            return;
                        }

                        if (p.outputDiscounts?.Count == 0)
                        {
                            return;
                        }

                        double discountValue = p.outputDiscounts[0].discount;

                        DiscountExtra aCoupon = new DiscountExtra()
                        {
                            _id = p._id,
                            title = p.title,
                            start_date = p.start_date,
                            end_date = p.end_date,
                            inputProducts = new List<Product>(),
                            type = "coupon",
                            discount_max = coupon.qty.Multiply(discountValue).ToDouble(),
                            qty = coupon.qty,
                            qty_max = coupon.qty
                        };
                        discountCouponList.Add(aCoupon);
                        if (!promotionCouponDicts.ContainsKey(aCoupon._id))
                        {
                            promotionCouponDicts.Add(aCoupon._id, p._id);
                        }

                        p.limited_balance = p.limited_balance.Subtract(aCoupon.qty).ToDouble();
                    }
                }
            });
        }

        public void HandleUpdateOrderListForReceipt(IList<Order> orderList, Member buyer, int roundingRule, double roundingRuleValue, bool ceilingStatus, bool isTaxInclusive)
        {
            // No stored rounding pair, so discounts are rounded with the current rule.
            HandleUpdateOrderListForReceipt(orderList, buyer, roundingRule, roundingRuleValue, ceilingStatus, isTaxInclusive, null);
        }

        public void HandleUpdateOrderListForReceipt(IList<Order> orderList, Member buyer, int roundingRule, double roundingRuleValue, bool ceilingStatus, bool isTaxInclusive, int discountRoundingRule, double discountRoundingRuleValue)
        {
            // Passes the discount rounding rule and value saved with the order so the receipt
            // reproduces them.
            HandleUpdateOrderListForReceipt(orderList, buyer, roundingRule, roundingRuleValue, ceilingStatus, isTaxInclusive, (discountRoundingRule, discountRoundingRuleValue));
        }

        private void HandleUpdateOrderListForReceipt(IList<Order> orderList, Member buyer, int roundingRule, double roundingRuleValue, bool ceilingStatus, bool isTaxInclusive, (int rule, double value)? storedDiscountRounding)
        {
            // Lines are numbered from 1 in list order.
            int lineIndex = 1;
            orderList.ForEach(order =>
            {
                HandleUpdateOrderForReceipt(order, buyer, roundingRule, roundingRuleValue, ceilingStatus, isTaxInclusive, lineIndex, storedDiscountRounding);
                lineIndex++;
            });
        }

        private void HandleUpdateOrderForReceipt(Order order, Member buyer, int roundingRule, double roundingRuleValue, bool ceilingStatus, bool isTaxInclusive, int lineIndex, (int rule, double value)? storedDiscountRounding)
        {
            // A JSON round trip gives a Product view of the saved order so the product pricing
            // helpers can read it.
            Product p = JsonConvert.DeserializeObject<Product>(JsonConvert.SerializeObject(order));

            // Receipt figures start from the stored price or special price; price selection is not
            // run again.
            double price = GetProductPriceForReceipt(p, isTaxInclusive, roundingRule, roundingRuleValue, buyer);
            order.total_discount = ShopHelper.Instance.GetTotalDiscountProductForReceipt(price.ToDecimal(), p, ceilingStatus);
            //เปลี่ยนใหม่
            order.price_include_discount = GetProductPriceIncludeDiscount(price.ToDecimal(), p, roundingRule, roundingRuleValue, storedDiscountRounding).ToDouble();
            order.total_paid = GetProductTotalPaidForReceipt(order.price_include_discount, p, isTaxInclusive);
            order.total_price_include_discount = order.total_paid;

            order.price_per_unit = price;
            // Uses the order's stored vat_per_unit instead of recomputing VAT.
            order.price_include_vat = order.price_include_discount + order.vat_per_unit;
            order.total_price_not_include_discount = GetTotalProductPriceExcludeDiscount(price.ToDecimal(), order.vat_per_unit.ToDecimal(), p, roundingRule, roundingRuleValue).ToDouble();
            order.note_display = string.Join(", ", order.note_in_order);
            order.lineIndex = lineIndex;
        }

        public void HandleUpdateOrderList(List<Product> orderList, Member member, SolveNorettings solveNorettings, Shop shopSetting, bool isTaxExclusive, Dictionary<string, string> relationPriceParentDict, Dictionary<string, List<RelationPriceProduct>> relationPriceDict, bool isDefaultOriginalPrice = true)
        {
            // Every line is updated against the same full list so wholesale and relation prices
            // see the whole cart.
            orderList.ForEach(order =>
            {
                HandleUpdateOrder(order, orderList, member, solveNorettings, shopSetting, isTaxExclusive, relationPriceParentDict, relationPriceDict, isDefaultOriginalPrice);
            });
        }

        /// <summary>
        /// Recomputes every price, VAT, discount and cost field of one line from its current state.
        /// Blank topping or quick-sale codes take the line's order_id. The original price and cost
        /// are captured once, so later calls can restore them when a special price no longer
        /// applies.
        /// </summary>
        public void HandleUpdateOrder(Product order, List<Product> orderList, Member member, SolveNorettings solveNorettings, Shop shopSetting, bool isTaxExclusive, Dictionary<string, string> relationPriceParentDict, Dictionary<string, List<RelationPriceProduct>> relationPriceDict, bool isDefaultOriginalPrice = true)
        {
            if (order.enable_topping)
            {
                order.topping_code = string.IsNullOrWhiteSpace(order.topping_code) ? order.order_id : order.topping_code;
            }
            else if (order.quick_sale_status)
            {
                order.quick_sale_code = string.IsNullOrWhiteSpace(order.quick_sale_code) ? order.order_id : order.quick_sale_code;
            }

            // With isDefaultOriginalPrice false the original price is not captured, and the
            // default price lookup reads whatever price_before_update already holds.
            if (order.price_before_update <= 0 && isDefaultOriginalPrice)
            {
                order.price_before_update = order.price;
            }

            if (order.cost_before_update <= 0)
            {
                order.cost_before_update = order.cost;
            }

            int roudingRule = solveNorettings.OrderPriceRoundingRule;
            double roundingRuleValue = solveNorettings.OrderPriceRoundingRuleValue;
            var productPrice = GetProductPrice(order, member, orderList, roudingRule, roundingRuleValue, relationPriceParentDict, relationPriceDict);

            // With vat_layout 2 lines are priced without per-line VAT, matching GetSummaryReceipt.
            bool isExcludeVat = isTaxExclusive && shopSetting.vat_layout == 2 ? false : isTaxExclusive;
            var (totalPptb, tVat, tRounding) = GetProductTotalPaid(productPrice, order, roudingRule, roundingRuleValue, shopSetting, isExcludeVat);

            order.total_price_not_include_discount = GetTotalProductPriceExcludeDiscount(productPrice, tVat, order, roudingRule, roundingRuleValue).ToDouble();
            order.total_paid = totalPptb.ToDouble();
            order.total_price_include_discount = totalPptb.ToDouble();
            order.vat_per_unit = tVat.ToDouble();
            order.rounding_amount = tRounding.ToDouble();
            // The line discount is the total before discount minus the total after it. Example:
            // price 100 with 10 percent off, no VAT, stock 2 gives 200 − 180 = 20; it is also
            // stored as the ceiling discount.
            order.total_discount = order.total_price_not_include_discount.Subtract(order.total_price_include_discount).ToDouble();
            order.ceiling_discount_price = order.total_discount;
            order.price_per_unit = productPrice.ToDouble();
            order.price_include_discount = GetProductPriceIncludeDiscount(productPrice, order, roudingRule, roundingRuleValue).ToDouble();
            order.price_include_vat = order.price_include_discount + order.vat_per_unit;

            // Per-unit VAT times stock is taken out to give the totals net of VAT.
            decimal vatTotalAmount = tVat.Multiply(order.stock);
            order.total_price_include_discount_exclude_vat = totalPptb.Subtract(vatTotalAmount).ToDouble();
            order.price_exclude_discount = order.price_per_unit;
            order.total_price_exclude_discount = order.total_price_not_include_discount;
            order.total_price_exclude_discount_exclude_vat = order.total_price_not_include_discount.Subtract(vatTotalAmount).ToDouble();
            if (order.enable_topping && order.topping_in_order.Count > 0)
            {
                // Topping cost is the sum of each topping's cost times its stock. Example: cost 30
                // plus toppings 2 × 5 gives a final unit cost of 40, and stock 3 gives a total
                // cost of 120.
                var costTopping = order.topping_in_order.ToList().Aggregate(0.0, (prev, curr) =>
                {
                    return prev.Addition(curr.cost.Multiply(curr.stock)).ToDouble();
                });
                order.cost_topping = costTopping;
            }
            else
            {
                order.cost_topping = 0.0;
            }
            order.cost_final = order.cost.Addition(order.cost_topping).ToDouble();
            order.total_cost = order.cost_final.Multiply(order.stock).ToDouble();

            // The note display is refreshed only when notes exist, so a line without notes keeps
            // its previous text.
            if (order.note_in_order?.Count > 0)
            {
                order.note_display = string.Join(", ", order.note_in_order);
            }
        }
    }
}
