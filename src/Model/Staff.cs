using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// Preserve keeps every member from being stripped by the linker, so Realm can still map the
    /// properties.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class Staff : RealmObject
    {
        /// <summary>
        /// The Realm primary key: at most one stored Staff per _id.
        /// </summary>
        [PrimaryKey]
        public string _id { get; set; }
        public string code { get; set; }
        public string email { get; set; }
        public EmploymentType employment_type { get; set; }
        public bool enable_pin_code { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string main_user { get; set; }
        public string name_on_receipt { get; set; }
        public string phonenumber { get; set; }
        /// <summary>
        /// pin_code is a string, so leading zeros are kept.
        /// </summary>
        public string pin_code { get; set; }
        public string rfid_code { get; set; }
        public CashRegister selected_cash_register { get; set; }
        public string token { get; set; }
        public string username { get; set; }
    }
}
