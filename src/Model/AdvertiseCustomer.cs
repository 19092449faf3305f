/*
 * Persists one advertisement in Realm as an image name, a description and integer duration and
 * order values, keyed by string _id.
 */
using Realms;
using PropertyChanged;

namespace solbeto.Model
{
    public class AdvertiseCustomer : RealmObject
    {
        #region Properties
        /// <summary>
        /// DoNotNotify excludes the property from PropertyChanged event weaving, and Preserve keeps
        /// the linker from stripping it.
        /// </summary>
        [PrimaryKey, DoNotNotify, Preserve]
        public string _id { get; set; }
        [DoNotNotify, Preserve]
        public string image_name { get; set; }
        [DoNotNotify, Preserve]
        public string description { get; set; }
        [DoNotNotify, Preserve]
        public int duration { get; set; }
        [DoNotNotify, Preserve]
        public int order { get; set; }

        #endregion
    }
}
