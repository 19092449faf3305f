namespace solbeto.Model
{
    public class ContentModeProductData
    {
        /// <summary>
        /// value is a string; _id identifies the record.
        /// </summary>
        public string value { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string _id { get; set; }
    }
}
