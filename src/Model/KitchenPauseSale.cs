using System.Collections.Generic;

namespace solbeto.Model
{
    public class KitchenPauseSale
    {
        public string action { get; set; }
        public string _id { get; set; }
        public PauseSale currentPauseSale { get; set; }
        public List<Product> orders { get; set; }
        public string queue { get; set; }
        public PauseSale newPauseSale { get; set; }
        public string showId { get; set; }
        /// <summary>
        /// from and to stay null unless the message sets them, so check them before indexing.
        /// </summary>
        public List<int> from { get; set; }
        public List<int> to { get; set; }
        public List<string> alert { get; set; }
    }
}
