namespace solbeto.Model
{
    public class CCTVHistory
    {
        public string path { get; set; }
        public string name { get; set; }
        public string id { get; set; }
    }
}
