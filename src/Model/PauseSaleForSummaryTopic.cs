using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// A held sale cut down for the summary topic. Its properties other than alert are columns
    /// of the PauseSales table, since the select is built from them.
    /// </summary>
    public class PauseSaleForSummaryTopic
    {
        public string sub_table_list { get; set; }
        public string alert_list { get; set; }
        public List<string> alert { get; set; }
    }
}
