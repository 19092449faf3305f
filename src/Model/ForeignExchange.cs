/*
 * A Realm-persisted record describing a currency exchange in two groups: one abbreviation, symbol,
 * rate and amount for the payment side, and another set for the change side.
 */
using PropertyChanged;
using Serilog;
using Serilog.Core;
using System.ComponentModel.DataAnnotations;

namespace solbeto.Model
{
    public class ForeignExchange : Realms.RealmObject
    {
        /// <summary>
        /// [DoNotNotify] tells the PropertyChanged weaver not to add change notification to the
        /// property.
        /// </summary>
        [DoNotNotify]
        public string payment_selected_abbreviation { get; set; }
        [DoNotNotify]
        public string payment_symbol { get; set; }
        [DoNotNotify]
        public double payment_rate { get; set; }
        [DoNotNotify]
        public double payment_amt { get; set; }
        [DoNotNotify]
        public string change_selected_abbreviation { get; set; }
        [DoNotNotify]
        public string change_symbol { get; set; }
        [DoNotNotify]
        public double change_rate { get; set; }
        [DoNotNotify]
        public double change_amt { get; set; }
    }
}
