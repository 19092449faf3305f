/*
 * Defines a Realm-persisted quotation holding its totals, linked member, staff, cash register and
 * acting staff objects, and a list of Order objects; every member except the order list opts out
 * of Fody notification weaving.
 */
using PropertyChanged;
using Realms;
using System.Collections.Generic;

namespace solbeto.Model
{
    [DoNotNotify]
    public class TransactionQuotation : RealmObject
    {
        /// <summary>
        /// Realm keys the quotation on _id, so each stored quotation needs a distinct value.
        /// </summary>
        [PrimaryKey]
        [DoNotNotify]
        public string _id { get; set; }

        [DoNotNotify]
        public double discount { get; set; }

        [DoNotNotify]
        public double tax_percent { get; set; }

        [DoNotNotify]
        public double total_weight { get; set; }

        [DoNotNotify]
        public string code { get; set; }

        [DoNotNotify]
        public double sub_total { get; set; }

        [DoNotNotify]
        public double sub_total_exclude_vat { get; set; }

        [DoNotNotify]
        public double grand_total { get; set; }

        /// <summary>
        /// Realm manages to-many lists, so this property is get-only: callers add items to the list
        /// Realm supplies instead of assigning a new one.
        /// </summary>
        public IList<Order> order_list { get; }

        [DoNotNotify]
        public Member member_detail { get; set; }

        [DoNotNotify]
        public Staff staff_detail { get; set; }

        [DoNotNotify]
        public string create { get; set; }

        [DoNotNotify]
        public CashRegister cash_register { get; set; }

        [DoNotNotify]
        public string note { get; set; }

        [DoNotNotify]
        public bool register_vat { get; set; }

        [DoNotNotify]
        public Staff actual_staff_detail { get; set; }

        [DoNotNotify]
        public string start_timestamp { get; set; }

        [DoNotNotify]
        public string table_name { get; set; }

    }
}
