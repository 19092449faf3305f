namespace solbeto.Model
{
    public class CashInventoryEnvelope_tigerstandalone
    {
    }
}
