/*
 * A Realm-stored wholesale price entry keyed by _id, with a status flag.
 */
using solbeto.Interface;
using PropertyChanged;
using Realms;
using System.ComponentModel.DataAnnotations;

namespace solbeto.Model
{
    public class WholeSalePrice : Realms.RealmObject
    {
        [PrimaryKey]
        [DoNotNotify]
        public string _id { get; set; }
        /// <summary>
        /// amount is a double, but price is a decimal, so they need conversion before being mixed
        /// in arithmetic.
        /// </summary>
        [DoNotNotify]
        public double amount { get; set; }
        [DoNotNotify]
        public decimal price { get; set; }
        [DoNotNotify]
        public bool status { get; set; }
    }
}
