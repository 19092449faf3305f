namespace solbeto.Model
{
    public class PauseSaleMQTT
    {
    }
}
