using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// The choice lists a new-member form offers: countries, provinces, types, price levels.
    /// </summary>
    public class CreateMember
    {
        public List<Country> country { get; set; }
        public List<Province> province { get; set; }
        public List<MemberType> type { get; set; }
        public List<PriceLevel> price_level { get; set; }
    }
}
