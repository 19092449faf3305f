using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace solbeto.Model
{
    public class SummaryReceipt
    {
        public double TotalPaid { get; set; }
        public double ServiceChargeRate { get; set; }
        public double ServiceChargeValue { get; set; }
        public double MerchantFeeAmountExcludeVat { get; set; }
        public double MerchantFeeAmount { get; set; }
        public string DiscountCoupons { get; set; }
        public List<DiscountExtra> DiscountPromotionList { get; set; }
        public decimal DiscountPromotionValue { get; set; }
        public decimal UsePointValue { get; set; }
        public decimal DiscountPointValue { get; set; }
        public double NewPointValue { get; set; }
        public string NewPointText { get; set; }
        public List<MemberPointHistory> PointHistoryList { get; set; }
        public decimal DiscountBillPercentValue { get; set; }
        public decimal TotalPriceExcludeDiscount { get; set; }
        public decimal DiscountBillValue { get; set; }
        public decimal DiscountAll { get; set; }
        public decimal BeforeServiceCharge { get; set; }
        public bool isUseServiceCharge { get; set; }
        public decimal SubTotal { get; set; }
        public double SubTotalIncludeVat { get; set; }
        public decimal SubTotalExcludeVat { get; set; }
        public double VatValue { get; set; }
        public double RoundingAmount { get; set; }
        public double RoundingAmountExcludeVat { get; set; }
        public ObservableCollection<DiscountExtra> DiscountExtraList { get; set; }
        public decimal DiscountExtraValue { get; set; }
        public string TotalStock { get; set; }
    }
}
