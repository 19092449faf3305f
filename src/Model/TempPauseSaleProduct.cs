namespace solbeto.Model
{
    public class TempPauseSaleProduct
    {

    }
}
