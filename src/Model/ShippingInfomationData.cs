using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ShippingInfomationData : RealmObject
    {
        /// <summary>
        /// No primary key, so entries are not looked up or updated by id.
        /// </summary>
        public Courier courier_selected { get; set; }
        public string tracking_number { get; set; }
        public ReceiverInformation receiver_information { get; set; }
        public string shipment_status { get; set; }
    }
}
