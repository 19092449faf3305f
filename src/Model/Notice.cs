namespace solbeto.Model
{
    public class Notice
    {
        /// <summary>
        /// A plain class, not stored in Realm, so _id is not used as a key here.
        /// </summary>
        public string _id { get; set; }
        public string code { get; set; }
        public bool is_important { get; set; }
        public string message_with_html { get; set; }
        public bool is_show_html { get; set; }
    }
}
