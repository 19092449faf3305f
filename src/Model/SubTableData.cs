using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// A sub-table of a main table, with its own lines, service charge and merchant fee.
    /// </summary>
    public class SubTableData
    {
        /// <summary>
        /// mainTableNo together with subTableNo identifies the sub-table.
        /// </summary>
        public int mainTableNo { get; set; }
        public int subTableNo { get; set; }
        public int customerAmount { get; set; }
        public double total { get; set; }
        public double serviceChargeRate { get; set; }
        public double serviceChargeValue { get; set; }
        public List<Product> productList { get; set; }
        public MerchantFeeData merchantFee { get; set; }
        public double merchantFeeDisplay { get; set; }
    }
}
