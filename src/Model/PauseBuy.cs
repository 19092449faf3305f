namespace solbeto.Model
{
    /// <summary>
    /// A row of the PauseBuys table: the web shop's parked purchase, kept as the JSON text it sent.
    /// </summary>
    public class PauseBuy
    {
        public string id { get; set; }
        public string data { get; set; }
    }
}
