using System.Collections.Generic;

namespace solbeto.Model
{
    public class PauseSaleForSearchOrder
    {
        public List<string> match_orders { get; set; }
    }
}
