/*
 * Records one staff clock-in and clock-out round as a Realm object, with cash amounts and
 * denomination lists from before and after.
 */
using System.Collections.Generic;
using Realms;
using PropertyChanged;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace solbeto.Model
{
    public class ClockSchedule : RealmObject
    {
        public string _id { get; set; }

        public int round { get; set; }
        public string staff_id { get; set; }

        /// <summary>
        /// Links the full Staff object alongside the plain staff_id string.
        /// </summary>
        public Staff staff_detail { get; set; }

        public string clock_in { get; set; }
        public string clock_out { get; set; }
        public double before_money { get; set; }
        public double after_money { get; set; }
        public string status { get; set; }

        /// <summary>
        /// Realm manages these getter-only lists, so callers add items to them rather than assign a
        /// new list.
        /// </summary>
        public IList<Denomination> before_denominations { get; }
        public IList<Denomination> after_denominations { get; }
    }
}
