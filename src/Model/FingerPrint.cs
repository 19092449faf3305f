namespace solbeto.Model
{
    /// <summary>
    /// A row of the FingerPrints table: a stored fingerprint template file and its owner's name.
    /// </summary>
    public class FingerPrint
    {
        public int? _id { get; set; }
        public string name { get; set; }
        public string encryption { get; set; }
        public string path { get; set; }
    }
}
