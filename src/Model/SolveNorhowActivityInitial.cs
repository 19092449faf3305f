using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// The "initial" activity sent to the customer display: display mode, currency, labels and
    /// the slides to show.
    /// </summary>
    public class SolveNorhowActivityInitial : ISolveNorhowActivity
    {
        public int version { get; set; }
        public bool interactive { get; set; }
        public string activity { get; set; }
        public string media_type { get; set; }
        public string mode { get; set; }
        public string currency { get; set; }
        public string pos_id { get; set; }
        public string label_total { get; set; }
        public string label_discount { get; set; }
        public string label_change { get; set; }
        public int decimal_scale { get; set; }
        public string ecommerce_url { get; set; }
        public List<object> slide_media { get; set; }
    }
}
