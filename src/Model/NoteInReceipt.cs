using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class NoteInReceipt : RealmObject
    {
        /// <summary>
        /// Same shape as NoteInMQTT and NoteInOrder: an _id key and a name.
        /// </summary>
        [PrimaryKey]
        public string _id { get; set; }
        public string name { get; set; }

        public NoteInReceipt CreateDeepCopy()
        {
            return (NoteInReceipt)MemberwiseClone();
        }
    }
}
