namespace solbeto.Model
{
    /// <summary>
    /// Only a name and a code pair, with no price or stock.
    /// </summary>
    public class GlobalLookupProduct
    {
        public string name { get; set; }
        public string code { get; set; }
    }
}
