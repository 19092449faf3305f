using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class NoteInOrder : RealmObject
    {
        /// <summary>
        /// Same shape as NoteInMQTT and NoteInReceipt: an _id key and a name.
        /// </summary>
        [PrimaryKey]
        public string _id { get; set; }
        public string name { get; set; }

        public NoteInOrder CreateDeepCopy()
        {
            return (NoteInOrder)MemberwiseClone();
        }
    }
}
