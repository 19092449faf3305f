namespace solbeto.Model
{
    public class FingerPrint
    {
        public string name { get; set; }
        public string encryption { get; set; }
        public string path { get; set; }
        public string _id { get; set; }
    }
}
