using System.Collections.Generic;

namespace solbeto.Model
{
    public class SolveNorhowActivityOrder : ISolveNorhowActivity
    {
        public int version { get; set; }
        public bool interactive { get; set; }
        public string activity { get; set; }
        public double total { get; set; }
        public double sub_total { get; set; }
        public double vat { get; set; }
        /// <summary>
        /// Money values are doubles, so totals can carry binary rounding error.
        /// </summary>
        public double vat_percent { get; set; }
        public double rounding_amount { get; set; }
        public double discount { get; set; }
        public string currency { get; set; }
        /// <summary>
        /// Lines start null until assigned.
        /// </summary>
        public List<SolveNorhowActivityOrderLines> order_lines { get; set; }
    }
}
