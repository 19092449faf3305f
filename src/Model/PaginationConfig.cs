namespace solbeto.Model
{
    public class PaginationConfig
    {
        /// <summary>
        /// Both page and limit start at 0; the dates and term are plain text.
        /// </summary>
        public int page { get; set; }
        public int limit { get; set; }
        public string sort_key { get; set; }
        public string sort_state { get; set; }
        public string type { get; set; }
        public string start_date { get; set; }
        public string end_date { get; set; }
        public string term { get; set; }
        public bool segment { get; set; }
        public string period { get; set; }
        public string shipment_status { get; set; }
    }
}
