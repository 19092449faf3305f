using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class NoteInMQTT : RealmObject
    {
        /// <summary>
        /// Same shape as NoteInOrder and NoteInReceipt: an _id key and a name.
        /// </summary>
        [PrimaryKey]
        public string _id { get; set; }
        public string name { get; set; }

        public NoteInMQTT CreateDeepCopy()
        {
            return (NoteInMQTT)MemberwiseClone();
        }
    }
}
