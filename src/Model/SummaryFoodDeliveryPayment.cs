namespace solbeto.Model
{
    public class SummaryFoodDeliveryPayment
    {

    }
}
