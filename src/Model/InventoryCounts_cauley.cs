using System.Collections.Generic;

namespace solbeto.Model
{
    public class InventoryCounts_cauley
    {
        /// <summary>
        /// amount arrives alongside items and is not computed from them here.
        /// </summary>
        public double amount { get; set; }
        public List<InventoryItem_cauley> items { get; set; }
        public string message { get; set; }
    }
}
