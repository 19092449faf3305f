/*
 * Holds one staff clock round in the local Realm store: start and end times as text, cash totals
 * before and after, and the denomination breakdown behind each total.
 */
using System;
using System.Collections.Generic;
using PropertyChanged;
using Realms;

namespace solbeto.Model
{
    #region [Realms Cache Object]
    [PreserveAttribute(true, false)]
    public class ClockScheduleOffline : RealmObject
    {
        [DoNotNotify]
        public string _id { get; set; }

        [DoNotNotify]
        public int round { get; set; }

        [DoNotNotify]
        public string staff_id { get; set; }

        [DoNotNotify]
        public string staff_detail { get; set; }

        /// <summary>
        /// Times are kept as strings, so any ordering or duration must be parsed by the caller.
        /// </summary>
        [DoNotNotify]
        public string clock_in { get; set; }

        [DoNotNotify]
        public string clock_out { get; set; }

        [DoNotNotify]
        public double before_money { get; set; }

        [DoNotNotify]
        public double after_money { get; set; }

        /// <summary>
        /// These Realm-managed lists are not kept in step with before_money or after_money by this
        /// class.
        /// </summary>
        public IList<Denomination> before_denominations { get; }

        public IList<Denomination> after_denominations { get; }

        [DoNotNotify]
        public string status { get; set; }
    }
    #endregion
}
