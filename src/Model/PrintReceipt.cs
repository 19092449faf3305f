namespace solbeto.Model
{
    public class PrintReceipt
    {
    }
}
