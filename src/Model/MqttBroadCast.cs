<<<<<<< REVIEW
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
=======
namespace solbeto.Model
{
    /// <summary>
    /// A test message broadcast to one connected device over MQTT: the device id that names the
    /// topic, and the text sent.
    /// </summary>
    public class MqttBroadCast
    {
        public string id { get; set; }
        public string message { get; set; }
    }
}
>>>>>>> REVIEW
