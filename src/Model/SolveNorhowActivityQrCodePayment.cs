namespace solbeto.Model
{
    public class SolveNorhowActivityQrCodePayment
    {
    }
}
