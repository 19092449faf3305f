namespace solbeto.Model
{
    /// <summary>
    /// A row of the PauseSaleProducts table.
    /// </summary>
    public class TempPauseSaleProduct
    {
        public long id { get; set; }
        public string productId { get; set; }
        public string productName { get; set; }
        public string code { get; set; }
        public string image { get; set; }
        /// <summary>
        /// Times are stored as strings, not DateTime. Parse them before comparing.
        /// </summary>
        public string startTime { get; set; }
        public string endTime { get; set; }
        public string createdAt { get; set; }
    }
}
