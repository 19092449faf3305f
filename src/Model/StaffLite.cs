namespace solbeto.Model
{
    /// <summary>
    /// The staff fields kept when a staff record is cut down for a held sale or an MQTT message.
    /// Not a RealmObject.
    /// </summary>
    public class StaffLite
    {
        public string _id { get; set; }
        public string code { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string phonenumber { get; set; }
        public string name_on_receipt { get; set; }
    }
}
