namespace solbeto.Model
{
    public class NetworkPrinterInfo
    {

    }
}
