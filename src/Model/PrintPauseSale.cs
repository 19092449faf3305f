namespace solbeto.Model
{
    public class PrintPauseSale
    {
    }
}
