namespace solbeto.Model
{
    public class PrintPauseSale
    {
        public string pauseSale { get; set; }
    }
}
