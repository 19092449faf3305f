/*
 * Stores a bank account in Realm with its account and PromptPay numbers, a linked Bank, an image
 * string, and flags for QR-code use and default choice.
 */
using Realms;
using PropertyChanged;

namespace solbeto.Model
{
    public class BankAccount : RealmObject
    {
        #region Properties
        [PrimaryKey, DoNotNotify, Preserve]
        public string _id { get; set; }
        [DoNotNotify, Preserve]
        public string account_number { get; set; }
        [DoNotNotify, Preserve]
        public string prompt_pay_number { get; set; }
        /// <summary>
        /// Despite the _id suffix, this holds a link to a Bank object, not a key string.
        /// </summary>
        [DoNotNotify, Preserve]
        public Bank bank_id { get; set; }
        [DoNotNotify, Preserve]
        public string image { get; set; }
        [DoNotNotify, Preserve]
        public bool qr_code_enabled { get; set; }
        [DoNotNotify, Preserve]
        public bool is_default { get; set; }
        #endregion
    }
}
