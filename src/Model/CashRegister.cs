/*
 * Stores a cash register's _id, name and pos_id in Realm, keyed by _id.
 */
using Realms;

namespace solbeto.Model
{
    public class CashRegister : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public string name { get; set; }
        public string pos_id { get; set; }

        /// <summary>
        /// Puts all three fields on one line, e.g. "id:1, name:A, pos_id:2".
        /// </summary>
        public override string ToString()
        {
            return string.Format("id:{0}, name:{1}, pos_id:{2}", _id, name, pos_id);
        }
    }
}
