namespace solbeto.Model
{
    public class QueryShoppingCartPagination
    {
        public string status { get; set; }
        /// <summary>
        /// page and limit are passed as given; nothing here checks for zero or negative values.
        /// </summary>
        public int page { get; set; }
        public int limit { get; set; }
        public string term { get; set; }
        public string start_date { get; set; }
        public string end_date { get; set; }
        public string sort_key { get; set; }
        public string sort_state { get; set; }
    }
}
