using System.Collections.Generic;
using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class PauseSaleGroup : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public string color { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Realm does not store this, so a loaded group has null here until code sets it.
        /// </summary>
        [Ignored]
        public IList<int> tableNoList { get; set; }
    }
}
