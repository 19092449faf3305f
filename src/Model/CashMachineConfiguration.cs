namespace solbeto.Model
{
    public class CashMachineConfiguration
    {
    }
}
