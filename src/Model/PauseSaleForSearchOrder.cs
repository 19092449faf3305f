namespace solbeto.Model
{
    public class PauseSaleForSearchOrder
    {
    }
}
