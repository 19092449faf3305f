namespace solbeto.Model
{
    public class PaginationConfig
    {
        public string page { get; set; }
        public int limit { get; set; }
        public string sort_key { get; set; }
        public string sort_state { get; set; }
        public string type { get; set; }
        public string start_date { get; set; }
        public string end_date { get; set; }
        public string term { get; set; }
        public string segment { get; set; }
        public string period { get; set; }
        public string shipment_status { get; set; }
    }
}
