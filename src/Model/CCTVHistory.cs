namespace solbeto.Model
{
    /// <summary>
    /// A row of the CCTVHistory table: one recording or snapshot saved for a sale. Its properties
    /// are the table's columns, since the insert is built from them; id stays null on insert so
    /// the table numbers the row.
    /// </summary>
    public class CCTVHistory
    {
        public CCTVHistory()
        {
        }

        public CCTVHistory(string time, string name, string type, string camera, string duration, string path)
        {
            this.time = time;
            this.name = name;
            this.type = type;
            this.camera = camera;
            this.duration = duration;
            this.path = path;
        }

        public long? id { get; set; }
        public string time { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string camera { get; set; }
        public string duration { get; set; }
        public string path { get; set; }
    }
}
