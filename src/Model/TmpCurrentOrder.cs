/*
 * A plain holder for an order: product lines, tax, discount, totals, weight, paid and change as
 * doubles, and a free-text status.
 */
using System.Collections.Generic;

namespace solbeto.Model
{
    public class TmpCurrentOrder
    {
        /// <summary>
        /// Initialised to an empty list, so a new instance never has a null order.
        /// </summary>
        public List<Product> order { get; set; } = new List<Product>();
        public double tax { get; set; }
        public double tax_percent { get; set; }
        public double total_weight { get; set; }
        public double discount { get; set; }
        public double subtotal { get; set; }
        public double grand_total { get; set; }
        public double change { get; set; }
        public double paid { get; set; }
        public string status { get; set; }
    }
}
