/*
 * Defines a Realm-persisted delivery invoice record with cancel and paid flags, string dates, a
 * code and a reference string; every member opts out of Fody change-notification weaving.
 */
using PropertyChanged;
using Realms;

namespace solbeto.Model
{
    [DoNotNotify]
    public class TransactionDeliveryInvoice : RealmObject
    {
        /// <summary>
        /// Realm keys the record on _id, so each stored invoice needs a distinct value.
        /// </summary>
        [PrimaryKey]
        [DoNotNotify]
        public string _id { get; set; }

        [DoNotNotify]
        public bool cancel { get; set; }

        [DoNotNotify]
        public string create { get; set; }

        [DoNotNotify]
        public string code { get; set; }

        [DoNotNotify]
        public string note { get; set; }

        [DoNotNotify]
        public int status { get; set; }

        [DoNotNotify]
        public string reference_id { get; set; }

        [DoNotNotify]
        public bool paid { get; set; }

        [DoNotNotify]
        public string payment_date { get; set; }
    }

}
