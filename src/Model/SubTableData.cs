using System.Collections.Generic;

namespace solbeto.Model
{
    public class SubTableData
    {
        public string mainTableNo { get; set; }
        public int subTableNo { get; set; }
        public int customerAmount { get; set; }
        public string total { get; set; }
        public double serviceChargeRate { get; set; }
        public double serviceChargeValue { get; set; }
        public List<Product> productList { get; set; }
        public double merchantFee { get; set; }
        public string merchantFeeDisplay { get; set; }
    }
}
