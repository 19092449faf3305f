using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// Plain class: its lists and dictionaries start null and are not stored in Realm.
    /// </summary>
    public class RawSummaryReceipt
    {
        public Member Member { get; set; }
        public List<Product> Orders { get; set; }
        public double UsePointValue { get; set; }
        public double DiscountPointValue { get; set; }
        /// <summary>
        /// An int code; no enum or range check constrains it here.
        /// </summary>
        public int DiscountBillType { get; set; }
        public double DiscountBillValue { get; set; }
        public bool isUseServiceCharge { get; set; }
        public bool isEnableAvoidVat { get; set; }
        public MerchantFeeData MerchantFee { get; set; }
        /// <summary>
        /// Both dictionaries are keyed by string and may be null.
        /// </summary>
        public Dictionary<string, string> RelationPriceParentDict { get; set; }
        public Dictionary<string, List<RelationPriceProduct>> RelationPriceDict { get; set; }
        public Shop ShopSetting { get; set; }
        public List<Promotion> Promotions { get; set; }
        public SolveNorettings SolveNorettings { get; set; }
        public List<MerchantFeeData> MerchantFeeList { get; set; }
        public List<DiscountExtra> DiscountCoupons { get; set; }
    }
}
