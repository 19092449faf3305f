namespace solbeto.Model
{
    /// <summary>
    /// Plain mirror of MQTTNotification: the columns of the MQTTNotifications table.
    /// </summary>
    public class MQTTNotificationLite
    {
        public string id { get; set; }
        public string ver { get; set; }
        public string command { get; set; }
        public string category { get; set; }
        public string subcategory { get; set; }
        public string title { get; set; }
        public string subtitle { get; set; }
        public string detail { get; set; }
        public string timestamp { get; set; }
        public bool read { get; set; }
    }
}
