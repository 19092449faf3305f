<<<<<<< REVIEW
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
=======
namespace solbeto.Model
{
    /// <summary>
    /// A queue display's status update (update_status_request topic): the queue number shown and
    /// its status ("ready" moves it to ready).
    /// </summary>
    public class MQTTQueueDisplay
    {
        public string queue { get; set; }
        public string status { get; set; }
    }
}
>>>>>>> REVIEW
