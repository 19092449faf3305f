namespace solbeto.Model
{
    /// <summary>
    /// One line of a shift summary's product or category list: its name and the quantity sold.
    /// </summary>
    public class SummaryQuantity
    {
        public string name { get; set; }
        public int qty { get; set; }
    }
}
