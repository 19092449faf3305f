namespace solbeto.Model
{
    public class ReportSaleProduct
    {
    }
}
