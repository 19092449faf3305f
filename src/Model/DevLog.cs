namespace solbeto.Model
{
    /// <summary>
    /// One log entry; index orders entries, and the three text fields are kept separately.
    /// </summary>
    public class DevLog
    {
        public int index { get; set; }
        public string message { get; set; }
        public string timestamp { get; set; }
        public string text { get; set; }
        public string txt { get; set; }
    }
}
