/*
 * Pairs an index with a value and placeholder text, once as a Realm object keyed by GUID and once
 * as IndexObjectLite.
 */
using PropertyChanged;
using Realms;
using System;

namespace solbeto.Model
{
    [PreserveAttribute(true, false)]
    public class IndexObject : RealmObject
    {
        [Realms.PrimaryKey, DoNotNotify]
        public string _id { get; set; } = Guid.NewGuid().ToString();

        [DoNotNotify]
        public int index { get; set; }

        [DoNotNotify]
        public string value { get; set; }

        [DoNotNotify]
        public string placehoder { get; set; }
    }

    /// <summary>
    /// Not a RealmObject, so instances stay in memory only, and this _id is just a field with a
    /// fresh GUID, not a key.
    /// </summary>
    public class IndexObjectLite
    {
        public string _id { get; set; } = Guid.NewGuid().ToString();

        public int index { get; set; }

        public string value { get; set; }

        public string placehoder { get; set; }
    }

}
