using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// The inventory reply: denominations in data, plus success and message.
    /// </summary>
    public class CashInventoryEnvelope_tigerstandalone
    {
        public List<CashInventoryData_tigerstandalone> data { get; set; }
        /// <summary>
        /// success is an int, not a bool.
        /// </summary>
        public int success { get; set; }
        public string message { get; set; }
    }
}
