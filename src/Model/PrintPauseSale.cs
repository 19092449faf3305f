namespace solbeto.Model
{
    /// <summary>
    /// A print request holding only the held sale to print.
    /// </summary>
    public class PrintPauseSale
    {
        public PauseSale pauseSale { get; set; }
    }
}
