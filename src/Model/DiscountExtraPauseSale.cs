namespace solbeto.Model
{
    /// <summary>
    /// A coupon as a held bill stores it (discount_coupon): the promotion's id and how many.
    /// </summary>
    public class DiscountExtraPauseSale
    {
        public string _id { get; set; }
        public double qty { get; set; }
    }
}
