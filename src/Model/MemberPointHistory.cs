/*
 * Stores one point-history entry as a Realm object: Preserve keeps its members through linking,
 * and DoNotNotify exempts each property from PropertyChanged notification weaving.
 */
using System;
using Realms;
using PropertyChanged;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class MemberPointHistory : RealmObject
    {
        [DoNotNotify]
        public String timestamp { get; set; }
        [DoNotNotify]
        public Int32 type { get; set; }
        [DoNotNotify]
        public Boolean get_point { get; set; }
        [DoNotNotify]
        public Double value { get; set; }
        [DoNotNotify]
        public Double balance { get; set; }
    }
}
