using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace solbeto.Model
{
    /// <summary>
    /// The amounts a receipt shows. Several come in pairs with and without VAT:
    /// SubTotalIncludeVat/SubTotalExcludeVat, MerchantFeeAmount/MerchantFeeAmountExcludeVat,
    /// RoundingAmount/RoundingAmountExcludeVat. Keep both sides in step when changing one.
    /// </summary>
    public class SummaryReceipt
    {
        public double TotalPaid { get; set; }
        public double ServiceChargeRate { get; set; }
        public double ServiceChargeValue { get; set; }
        public double MerchantFeeAmountExcludeVat { get; set; }
        public double MerchantFeeAmount { get; set; }
        public List<DiscountExtra> DiscountCoupons { get; set; }
        public List<DiscountExtra> DiscountPromotionList { get; set; }
        public double DiscountPromotionValue { get; set; }
        public double UsePointValue { get; set; }
        public double DiscountPointValue { get; set; }
        public double NewPointValue { get; set; }
        public string NewPointText { get; set; }
        public List<MemberPointHistory> PointHistoryList { get; set; }
        public double DiscountBillPercentValue { get; set; }
        public double TotalPriceExcludeDiscount { get; set; }
        public double DiscountBillValue { get; set; }
        public double DiscountAll { get; set; }
        public double BeforeServiceCharge { get; set; }
        /// <summary>
        /// This says whether a service charge is used. ServiceChargeRate and ServiceChargeValue
        /// hold its rate and amount.
        /// </summary>
        public bool isUseServiceCharge { get; set; }
        public double SubTotal { get; set; }
        public double SubTotalIncludeVat { get; set; }
        public double SubTotalExcludeVat { get; set; }
        public double VatValue { get; set; }
        public double RoundingAmount { get; set; }
        public double RoundingAmountExcludeVat { get; set; }
        public List<DiscountExtra> DiscountExtraList { get; set; }
        public double DiscountExtraValue { get; set; }
        public double TotalStock { get; set; }
    }
}
