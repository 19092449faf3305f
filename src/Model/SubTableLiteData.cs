using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// A sub-table of a held bill as the MQTT payloads carry it (the receiver reads it back as
    /// SubTableData), its order lines in lite form.
    /// </summary>
    public class SubTableLiteData
    {
        public int mainTableNo { get; set; }
        public int subTableNo { get; set; }
        public int customerAmount { get; set; }
        public double total { get; set; }
        public List<OrderLite> productList { get; set; }
    }
}
