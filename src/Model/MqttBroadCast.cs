namespace solbeto.Model
{
    /// <summary>
    /// A text sent to one MQTT client (or every client of a platform prefix) on its test_broadcast topic.
    /// </summary>
    public class MqttBroadCast
    {
        public string id { get; set; }
        public string message { get; set; }
    }
}
