namespace solbeto.Model
{
    /// <summary>
    /// A queue display's status update: the queue number and its new status ("ready" when called).
    /// </summary>
    public class MQTTQueueDisplay
    {
        public string queue { get; set; }
        public string status { get; set; }
    }
}
