/*
 * Defines a cash drawer history entry stored through Realm, and a plain class with the same fields
 * that is not a Realm object.
 */
using Realms;
using PropertyChanged;
using Newtonsoft.Json;

namespace solbeto.Model
{
    public class CashDrawerHistory:RealmObject
    {
       public string timestamp { get; set; }
       public string staff { get; set; }
       public int status { get; set; }
       public double cash { get; set; }
       public string note { get; set; }
    }

    public class CashDrawerHistoryForServer
    {
        public string timestamp { get; set; }
        /// <summary>
        /// Holds a Staff object where the Realm class keeps staff as a string.
        /// </summary>
        public Staff staff { get; set; }
        public int status { get; set; }
        public double cash { get; set; }
        public string note { get; set; }
    }
}
