/*
 * Stores bank details in Realm: Thai and English names, an abbreviation, an image, account and
 * PromptPay numbers, and a linked Bank.
 */
using Realms;
using PropertyChanged;

namespace solbeto.Model
{
    public class BankDetail : RealmObject
    {
        #region Properties
        /// <summary>
        /// This _id has no PrimaryKey attribute, unlike BankAccount, so Realm does not enforce
        /// uniqueness and several objects may share one value.
        /// </summary>
        [DoNotNotify, Preserve]
        public string _id { get; set; }
        [DoNotNotify, Preserve]
        public string name_th { get; set; }
        [DoNotNotify, Preserve]
        public string name_en { get; set; }
        [DoNotNotify, Preserve]
        public string abbreviation { get; set; }
        [DoNotNotify, Preserve]
        public string image { get; set; }
        [DoNotNotify, Preserve]
        public string account_number { get; set; }
        [DoNotNotify, Preserve]
        public string prompt_pay_number { get; set; }
        [DoNotNotify, Preserve]
        public Bank bank_id { get; set; }
        #endregion
    }
}
