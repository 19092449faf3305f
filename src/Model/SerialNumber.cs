using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class SerialNumber : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public string imei_one { get; set; }
        public string imei_two { get; set; }
        public bool isSelected { get; set; }
        public string serial_number { get; set; }

        /// <summary>
        /// MemberwiseClone copies each field one level; referenced objects are shared, not copied.
        /// </summary>
        public SerialNumber CreateDeepCopy()
        {
            return (SerialNumber)MemberwiseClone();
        }
    }
}
