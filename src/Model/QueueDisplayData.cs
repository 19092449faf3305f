using System.Collections.Generic;

namespace solbeto.Model
{
    public class QueueDisplayData
    {
        public int queueCounter { get; set; }
        public string currentPreparing { get; set; }
        /// <summary>
        /// Lists have no initialiser and stay null until assigned.
        /// </summary>
        public List<string> readyQueues { get; set; }
        public List<string> upcomingQueues { get; set; }
        public string queueBarcodePrefix { get; set; }
    }
}
