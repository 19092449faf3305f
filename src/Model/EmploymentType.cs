/*
 * An employment type stored in Realm with Thai and English names and a set of permissions.
 */
using Newtonsoft.Json;
using Realms;

namespace solbeto.Model
{
    public class EmploymentType : RealmObject
    {
        [PrimaryKey]
        [PropertyChanged.DoNotNotify]
        public string _id { get; set; }

        [PropertyChanged.DoNotNotify]
        public string name_th { get; set; }

        [PropertyChanged.DoNotNotify]
        public string name_en { get; set; }

        /// <summary>
        /// Refers to a PermissionData object, so Realm must include that type in its schema.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        public PermissionData permissions { get; set; }
    }
}
