using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// Preserve keeps every member from being stripped by the linker, since Realm reads them
    /// through reflection.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class Installment : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public double amount_pay { get; set; }
        public double balance_owed { get; set; }
        /// <summary>
        /// The due date is held as text, so ordering or comparing dates needs parsing first.
        /// </summary>
        public string due_date { get; set; }
        public int installment_number { get; set; }
        public string note { get; set; }
        public bool pay_status { get; set; }
        public string receipt_ref { get; set; }
        /// <summary>
        /// A link to another Realm object.
        /// </summary>
        public SegmentDetail segment_detail_type { get; set; }
        public int segment_type { get; set; }
        public string transaction_ref { get; set; }
    }
}
